using System;
using System.Linq;
using MECF.Framework.Common.Communications;
using Torrozo.Core.RT.Device;
using Xunit;
using Xunit.Abstractions;

namespace Venus.Tests
{
    public class ChamberDeviceTests
    {
        private readonly ITestOutputHelper _out;
        public ChamberDeviceTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Scratch()
        {
            RtBoot.Start(); System.Threading.Thread.Sleep(4000);
            foreach (var d in DEVICE.GetAllDevice())
                _out.WriteLine($"{d.Module}.{d.Name} {d.GetType().Name}");
            foreach (var a in DeviceLink.Addresses)
                _out.WriteLine($"link {a} open={DeviceLink.Find(a).IsOpen} written={DeviceLink.Find(a).WrittenText.Replace("\r","\\r")}");
        }
    }
}
