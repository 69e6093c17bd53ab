// Stand-in for the maker's framework: Torrozo.Core.RT.Device.IDevice, what the device manager calls on every device.
namespace Torrozo.Core.RT.Device
{
    public interface IDevice
    {
        string Module { get; set; }
        string Name { get; set; }

        /// <summary>Subscribes the device's data and operations; called once, when the device is added.</summary>
        bool Initialize();

        /// <summary>Called cyclically by the device entity's thread.</summary>
        void Monitor();

        void Reset();

        void Terminate();
    }
}
