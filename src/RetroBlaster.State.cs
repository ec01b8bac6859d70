using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace RetroBlaster2._0._1
{
    /// <summary>
    /// Save types that GBA_SCAN_FILE returns for a GBA image, by the number it gives each.
    /// </summary>
    public enum GBASignature
    {
        EEPROM_V124 = 1,
        EEPROM_V126 = 2,
        EEPROM_V30 = 3,
        EEPROM_V111 = 4,
        FLASH_512 = 5,
        FLASH_128 = 6,
        FLASH_v123 = 7,
        FLASH1M_V102 = 8,
        FLASH1M_V103 = 9
    }

    public partial class RetroBlaster : Form
    {
        private delegate void SetTextCallback(string text);

        private BackgroundWorker dumpRomBackground;
        private BackgroundWorker dumpSaveBackground;
        private BackgroundWorker writeRomBackground;
        private BackgroundWorker writeSaveBackground;

        // Software version, shown with the device's reply and compared with the update server's.
        private string SoftWareVersion = "RetroBlaster Software Version 2.2.7";
        private string softwareNumber = "227";

        // Port and firmware state.
        private bool forceComport;
        private string comport = "";
        private string connectedPort = "";
        private string currentFirmware = "";
        private bool isUpdate;
        private bool miniUpdate;

        // Console flags that the click handlers set for the workers.
        private bool isNES, isSNES, isGBA, isGBAFlash, isGBAEEPROM, isSegaMD, isTG16, isPCE;
        private bool isN64ROM, isN64SRAM, isN64EEPROM, isN64FlashRAM, isN64GameShark, isN64Blaster;

        // Game buffers.
        private byte[] nesgame, snesgame, snesgame_headered, n64game, swapped, segagame, paddedROM;
        private byte[] tg16game, tg16gamepadded, tg16gamemirrored;
        private bool little_endian;
        private bool snesMulticart;
        private byte snesMulticartConfigByte, snesMulticartOddNumberGames;
        private byte bufferSizeValue;

        // NES game facts, from the database or the user.
        private int mapperSelected;
        private bool gameFound;
        private int MAPPER, PRGSIZE, CHRSIZE, HASRAM, MIRROR;
        private string nesExternalDBPath = "nesdb_external.txt";
        // Database mapper numbers that Auto Detect hands to a dump routine (directly or redirected).
        private int[] supportMappers = { 0, 1, 2, 3, 4, 5, 7, 9, 10, 11, 19, 21, 22, 23, 24, 25, 30, 34, 66, 69, 71, 85, 162, 163, 206, 232, 470 };

        public RetroBlaster()
        {
            InitializeComponent();
            nesType.SelectedIndex = 0;
            SetCommandBytes();
            dumpRomBackground = NewWorker(dumpRomBackground_DoWork, dumpRomBackground_ProgressChanged, dumpRomBackground_RunWorkerCompleted);
            dumpSaveBackground = NewWorker(dumpSaveBackground_DoWork, dumpSaveBackground_ProgressChanged, dumpSaveBackground_RunWorkerCompleted);
            writeRomBackground = NewWorker(writeRomBackground_DoWork, writeRomBackground_ProgressChanged, writeRomBackground_RunWorkerCompleted);
            writeSaveBackground = NewWorker(writeSaveBackground_DoWork, writeSaveBackground_ProgressChanged, writeSaveBackground_RunWorkerCompleted);
        }

        private static BackgroundWorker NewWorker(DoWorkEventHandler work, ProgressChangedEventHandler progress, RunWorkerCompletedEventHandler completed)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += work;
            worker.ProgressChanged += progress;
            worker.RunWorkerCompleted += completed;
            return worker;
        }

        /// <summary>
        /// Finds the programmer: the forced port when Force COM is on, else the first port that
        /// answers the firmware check. Keeps the port, the reply and the model it names.
        /// </summary>
        private string AutodetectRetroBlaster()
        {
            string[] ports = forceComport ? new[] { comport } : SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                string reply = "";
                try
                {
                    using (SerialPort probe = new SerialPort(port, 115200))
                    {
                        probe.ReadTimeout = 500;
                        probe.DtrEnable = true;
                        probe.RtsEnable = true;
                        probe.Open();
                        probe.DiscardInBuffer();
                        probe.Write(firmwareCheck, 0, 1);
                        for (int wait = 0; wait < 10 && probe.BytesToRead == 0; wait++)
                        {
                            Thread.Sleep(50);
                        }
                        Thread.Sleep(50);
                        reply = probe.ReadExisting();
                        probe.Close();
                    }
                }
                catch (Exception)
                {
                }
                if (reply.Contains("RetroBlaster") || reply.Contains("Bootloader"))
                {
                    isMini = reply.Contains("Mini");
                    currentFirmware = reply;
                    connectedPort = port;
                    return port;
                }
            }
            if (forceComport)
            {
                connectedPort = comport;
                return comport;
            }
            throw new InvalidOperationException("No RetroBlaster answered on any serial port.");
        }
    }
}
