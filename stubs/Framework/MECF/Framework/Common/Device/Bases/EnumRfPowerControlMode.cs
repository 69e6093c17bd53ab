// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.EnumRfPowerControlMode, where an RF generator takes its commands from, as its status reports it.
namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>The number is the digit the generator reports (0 front panel, 1 analog input, 2 serial line).</summary>
    public enum EnumRfPowerControlMode
    {
        Manual = 0,
        Analog = 1,
        RS232 = 2,
    }
}
