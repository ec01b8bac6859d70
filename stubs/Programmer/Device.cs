// Stand-in for the programmer (a USB device), not part of the program. It plays one programmer,
// a Mini or a 2.0, with one cartridge inserted: the cartridge image file and the save-memory file
// named on its command line. socat links a pty to its standard input and output:
//   socat PTY,link=/dev/ttyACM0,raw,echo=0 EXEC:"dotnet Programmer.dll mini|2.0 CART SAVE"
// It reads each command byte, the arguments that the program sends after it (decimal text ending
// in "n", single raw bytes or data blocks), serves reads from the images at the offsets and banks
// the commands carry, takes erases and writes into them, and saves an image back to its file when
// it changes. No timing, no electrical behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private readonly Stream input;
        private readonly Stream output;
        private readonly Dictionary<byte, Action> handlers = new Dictionary<byte, Action>();
        private readonly bool mini;
        private readonly string cartPath;
        private readonly string savePath;
        // The kind of board inserted, where a console has more than one: the optional fourth
        // argument (N64.cs, Gba.cs, Snes.cs and Gbc.cs say which words they take), else null.
        private readonly string board;
        private byte[] cart;
        private byte[] save;

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Programmer mini|2.0 CARTRIDGE_IMAGE SAVE_IMAGE [BOARD]");
                return 2;
            }
            new Device(args[0].ToLowerInvariant() == "mini", args[1], args[2], args.Length > 3 ? args[3].ToLowerInvariant() : null).Run();
            return 0;
        }

        private Device(bool mini, string cartPath, string savePath, string board)
        {
            this.board = board;
            this.mini = mini;
            this.cartPath = cartPath;
            this.savePath = savePath;
            cart = File.Exists(cartPath) ? File.ReadAllBytes(cartPath) : new byte[0];
            save = File.Exists(savePath) ? File.ReadAllBytes(savePath) : new byte[0];
            input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            On("firmwareCheck", () => SendText(mini
                ? "RetroBlaster Mini - Firmware version " + firmwareVersion + "\r\n"
                : "RetroBlaster 2.0 - Firmware version 2.20\r\n"));
            AddNes();
            AddNesWrite();
            AddGbc();
            AddNesBoards();
            AddNesSave();
            AddN64();
            AddMegaDrive();
            AddTg16();
            AddGba();
            AddSnes();
            AddFirmware();
        }

        /// <summary>Block size of the model's reads and writes.</summary>
        private int BlockSize => mini ? 2048 : 512;

        private void On(string command, Action handler) => handlers[Commands.Table[command]] = handler;

        private void Run()
        {
            int value;
            while ((value = input.ReadByte()) >= 0)
            {
                // Bytes that no command owns (the Mini's acknowledge byte among them) are skipped.
                if (handlers.TryGetValue((byte)value, out Action handler))
                {
                    handler();
                    output.Flush();
                }
            }
        }

        private int ReadByte()
        {
            int value = input.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        /// <summary>A number sent as decimal text ending in "n".</summary>
        private int ReadNumber()
        {
            StringBuilder text = new StringBuilder();
            int c;
            while ((c = ReadByte()) != 'n')
            {
                text.Append((char)c);
            }
            return int.Parse(text.ToString().Trim());
        }

        private byte[] ReadBlock(int size)
        {
            byte[] data = new byte[size];
            int got = 0;
            while (got < size)
            {
                int n = input.Read(data, got, size - got);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                got += n;
            }
            return data;
        }

        private void Send(byte[] data, int offset, int count) => output.Write(data, offset, count);

        private void SendByte(int value) => output.WriteByte((byte)value);

        private void SendText(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            Send(data, 0, data.Length);
        }

        /// <summary>Sends count bytes of image from offset; past its end the bus reads 0xFF.</summary>
        private void SendFrom(byte[] image, long offset, int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                long at = offset + i;
                data[i] = at >= 0 && at < image.Length ? image[at] : (byte)0xFF;
            }
            Send(data, 0, count);
        }

        /// <summary>Writes data into image at offset, growing it when needed, and keeps the file.</summary>
        private byte[] WriteInto(byte[] image, long offset, byte[] data, string path)
        {
            if (offset + data.Length > image.Length)
            {
                byte[] grown = new byte[offset + data.Length];
                for (int i = image.Length; i < grown.Length; i++)
                {
                    grown[i] = 0xFF;
                }
                Array.Copy(image, grown, image.Length);
                image = grown;
            }
            Array.Copy(data, 0, image, offset, data.Length);
            File.WriteAllBytes(path, image);
            return image;
        }

        private void WriteCart(long offset, byte[] data) => cart = WriteInto(cart, offset, data, cartPath);

        private void WriteSave(long offset, byte[] data) => save = WriteInto(save, offset, data, savePath);

        /// <summary>Fills a part of an image with 0xFF, as an erased flash reads.</summary>
        private void Erase(ref byte[] image, long offset, long length, string path)
        {
            for (long i = offset; i < offset + length && i < image.Length; i++)
            {
                image[i] = 0xFF;
            }
            File.WriteAllBytes(path, image);
        }
    }
}
