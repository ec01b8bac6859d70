/*
 * Checks that checksum32 yields the standard CRC-32 check value for the ASCII digits 1 to 9, with
 * the hash bytes joined in order, most significant first.
 */
using System.Text;
using RetroBlaster2._0._1;
using Xunit;

namespace RetroBlaster.Tests
{
    public class Checksum32Tests
    {
        [Fact]
        public void HashTextIsTheStandardCrc32()
        {
            using (checksum32 csum = new checksum32())
            {
                string text = "";
                foreach (byte b in csum.ComputeHash(Encoding.ASCII.GetBytes("123456789")))
                {
                    text += b.ToString("X2");
                }
                Assert.Equal("CBF43926", text);
            }
        }
    }
}
