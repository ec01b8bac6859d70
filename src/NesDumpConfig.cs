using System.CodeDom.Compiler;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;
using RetroBlaster2._0._1;

/// <summary>
/// Settings for one cartridge dump. All sizes are in KB, and the defaults describe a 32 KB PRG, 8
/// KB CHR cartridge with no PRG RAM.
/// </summary>
public sealed class NesDumpConfig
{
    // Header bits
    public bool HasBatteryRam { get; set; }
    public bool force20Header { get; set; } = false;
    public bool mapperMirroring { get; set; }
    public bool vMirroring { get; set; }
    public bool hMirroring { get; set; }

    // Mapper / submapper (for iNES 2.0)
    public int MapperNumber { get; set; }
    public int SubMapperNumber { get; set; }

    // PRG / CHR sizes (KB)
    public int PrgRomKb { get; set; } = 32; // total
    public int ChrKb { get; set; } = 8;     // total
    public int PrgRamKb { get; set; } = 0;  // optional (0 = none)

    // Banking window sizes (KB)
    public int PrgBankKb { get; set; } = 32;
    /// <summary>
    /// The window sizes are kept separately from the totals above, which hold the whole ROM sizes.
    /// </summary>
    public int ChrBankKb { get; set; } = 8;

    // Banking configuration script text
    public string MapperScript { get; set; } = "";
}
