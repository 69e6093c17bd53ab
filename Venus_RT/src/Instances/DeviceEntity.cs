/*
 * Binds the generic device entity base to this program's DeviceManager type.
 */
using Torrozo.Core.RT.Device;
using Venus_RT.Devices;

namespace Venus_RT.Instances
{
    public class DeviceEntity : DeviceEntityT<DeviceManager>
    {
    }
}
