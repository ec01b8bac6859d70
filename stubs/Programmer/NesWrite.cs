// Stand-in for the programmer (a device), not part of the program: the NES Blaster boards' flash
// commands (id, erase, PRG/CHR writes) and the NES save writes.
namespace ProgrammerStandIn
{
    internal partial class Device
    {
        private void AddNesWrite()
        {
        }
    }
}
