using System.Security.Cryptography;

namespace RetroBlaster2._0._1
{
    /// <summary>
    /// CRC-32 (polynomial 0xEDB88320, as in zip and the NES databases), given as 4 bytes with the
    /// high byte first, so their hex text is the usual CRC-32 text.
    /// </summary>
    public class checksum32 : HashAlgorithm
    {
        private static readonly uint[] table = MakeTable();
        private uint crc;

        public checksum32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        private static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }

        public override void Initialize()
        {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
            }
        }

        protected override byte[] HashFinal()
        {
            uint value = ~crc;
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
