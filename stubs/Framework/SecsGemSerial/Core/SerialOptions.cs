// Stand-in for the maker's serial SECS library: SecsGemSerial.Core.SerialOptions, the serial line a SECS-I link runs on.
using System.IO.Ports;

namespace SecsGemSerial.Core
{
    public class SerialOptions
    {
        public string Port { get; set; }

        public int BaudRate { get; set; }

        public int DataBits { get; set; }

        public Parity Parity { get; set; }

        public StopBits StopBits { get; set; }
    }
}
