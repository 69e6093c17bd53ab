// Stand-in for the maker's serial SECS library: SecsGemSerial.Core.SecsGemSerialOptions, the SECS settings of a serial link.
namespace SecsGemSerial.Core
{
    public class SecsGemSerialOptions
    {
        public int DeviceId { get; set; }
    }
}
