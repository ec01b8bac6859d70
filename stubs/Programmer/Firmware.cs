// Stand-in for the programmer (a device), not part of the program: the Mini's firmware update.
// The raw bytes 0xFF then 0xFA (no table entries) switch the device to its bootloader. The
// bootloader answers the firmware check with "Bootloader", takes the raw byte 0x55, the image's
// length as four bytes (least significant first) and the image in chunks of 2048 bytes, answering
// one character after each chunk. Then the device runs the written firmware: it answers the
// firmware check with the version that follows the text "Firmware version" in the image (an image
// without that text does not start, and the bootloader stays).
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private string firmwareVersion = "1.10";

        private void AddFirmware()
        {
            handlers[0xFF] = Bootloader;
        }

        private void Bootloader()
        {
            // 0xFF alone (a byte that other jobs send too) is no command: the byte after it is one.
            int next = ReadByte();
            if (next != 0xFA)
            {
                if (handlers.TryGetValue((byte)next, out Action handler))
                {
                    handler();
                }
                return;
            }
            while (true)
            {
                int command = ReadByte();
                if (command == Commands.Table["firmwareCheck"])
                {
                    SendText("Bootloader - RetroBlaster Mini\r\n");
                }
                else if (command == 0x55)
                {
                    byte[] length = ReadBlock(4);
                    byte[] image = new byte[length[0] | length[1] << 8 | length[2] << 16 | length[3] << 24];
                    for (int at = 0; at < image.Length; at += 2048)
                    {
                        int size = Math.Min(2048, image.Length - at);
                        Array.Copy(ReadBlock(size), 0, image, at, size);
                        SendByte('k');
                        output.Flush();
                    }
                    Match version = Regex.Match(Encoding.ASCII.GetString(image), @"Firmware version (\d+(\.\d+)?)");
                    if (version.Success)
                    {
                        firmwareVersion = version.Groups[1].Value;
                        return;
                    }
                }
                output.Flush();
            }
        }
    }
}
