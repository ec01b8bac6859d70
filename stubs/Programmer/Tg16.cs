// Stand-in for the programmer (a device), not part of the program: the TurboGrafx-16/PC Engine
// commands. The cartridge image is the HuCard's ROM as the programmer's data lines read it. What
// it models:
// - Reads take a card address and show the mirrors a card shows past its size within the 1 MB
//   address space: a card of 384 KB has its first 256 KB at $00000 and $40000 and its last
//   128 KB four times from $80000, one of 768 KB its first 512 KB at $00000 and its last 256 KB
//   twice from $80000; a card of another size repeats every size bytes.
// - A Blaster: an image of exactly 2 MB is a Turbo Blaster and answers the id read with
//   01 7E 22 01, one of exactly 1 MB a Blaster of the older kind with 80 1A 00 00. Any other image
//   is a game's HuCard, where the id read gives its first four bytes.
// - On a Blaster a card write to $195555 selects the 512 KB bank that the flash writes go to (the
//   other card writes are the flash's unlock cycles, taken and dropped), the erase fills the ROM with 0xFF and answers 1, and a flash write takes an offset
//   in the bank, a length and the data, which the swapped write stores with each byte's bits in
//   reverse order. The Turbo Blaster's bank is a 512 KB window: an offset past it wraps within
//   the bank. The Mini answers one byte after each flash write.
namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private int tgBank;

        private void AddTg16()
        {
            On("setupTG16", () => { });
            On("readTG16", () =>
            {
                long address = ReadNumber();
                byte[] data = new byte[BlockSize];
                for (int i = 0; i < data.Length; i++)
                {
                    long at = HuCardAddress(address + i);
                    data[i] = at < cart.Length ? cart[at] : (byte)0xFF;
                }
                Send(data, 0, data.Length);
            });
            // Card address, value: one write to the card.
            On("changeBankTG16", () =>
            {
                int address = ReadNumber();
                int value = ReadNumber();
                if (address == 0x195555)
                {
                    tgBank = value;
                }
            });
            On("idTGBlaster", () => SendFlashId(cart.Length == 0x200000 ? new byte[] { 0x01, 0x7E, 0x22, 0x01 }
                : cart.Length == 0x100000 ? new byte[] { 0x80, 0x1A, 0x00, 0x00 } : null));
            On("eraseTG16", () =>
            {
                Erase(ref cart, 0, cart.Length, cartPath);
                SendByte(0x01);
            });
            On("writeTGBlaster", () => WriteTg16(false));
            On("writeTGBlasterSwapped", () => WriteTg16(true));
        }

        /// <summary>Where a card address reads from in the image.</summary>
        private long HuCardAddress(long address)
        {
            if (cart.Length == 0x60000 || cart.Length == 0xC0000)
            {
                long first = cart.Length == 0x60000 ? 0x40000 : 0x80000;
                address %= 0x100000;
                return address < 0x80000 ? address % first : first + (address - 0x80000) % (cart.Length - first);
            }
            return cart.Length == 0 ? address : address % cart.Length;
        }

        /// <summary>Offset in the bank, length, then the data into the selected 512 KB bank.</summary>
        private void WriteTg16(bool swapped)
        {
            int offset = ReadNumber();
            byte[] data = ReadBlock(ReadNumber());
            if (swapped)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    int b = data[i], r = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        r |= ((b >> bit) & 1) << (7 - bit);
                    }
                    data[i] = (byte)r;
                }
            }
            WriteCart(tgBank * 0x80000L + (cart.Length == 0x200000 ? offset % 0x80000 : offset), data);
            if (mini)
            {
                SendByte(0x01);
            }
        }
    }
}
