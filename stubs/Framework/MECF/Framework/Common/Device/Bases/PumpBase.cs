// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.PumpBase, the base of the dry and turbo pump drivers.
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// A pump on a serial link. The driver turns <see cref="SetPumpOnOff"/> into its protocol's
    /// command and the replies into <see cref="IsRunning"/>, <see cref="IsError"/>,
    /// <see cref="AtSpeed"/>, <see cref="Speed"/> and <see cref="Temperature"/>.
    /// </summary>
    public abstract class PumpBase : PolledDeviceBase, IDevice
    {
        protected PumpBase()
        {
        }

        protected PumpBase(string module, string name, string display, string deviceId)
            : base(module, name, display, deviceId)
        {
        }

        public virtual bool IsRunning { get; set; }

        public virtual bool IsError { get; set; }

        public virtual bool AtSpeed { get; set; }

        /// <summary>Whether the link to the pump is up, as far as the driver knows.</summary>
        public virtual bool IsConnected { get; set; }

        /// <summary>Rotation speed as the pump reports it.</summary>
        public float Speed { get; set; }

        public float Temperature { get; set; }

        public virtual AITPumpData DeviceData => new AITPumpData
        {
            DeviceName = Name,
            DeviceModule = Module,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            IsError = IsError,
            IsOn = IsRunning,
        };

        /// <summary>Publishes the [Subscription] properties and "&lt;Module&gt;.&lt;Name&gt;.DeviceData".</summary>
        public virtual bool Initialize()
        {
            SubscribeDataItems();
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            return true;
        }

        public abstract void Monitor();

        /// <summary>Clears the error the driver reported through <see cref="IsError"/>.</summary>
        public virtual void Reset()
        {
            IsError = false;
        }

        public abstract void SetPumpOnOff(bool on);

        /// <summary>A driver that keeps on-time statistics reloads them here; the base keeps none.</summary>
        public virtual void ResetPumpStats()
        {
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Module}.{Name} keeps no pump statistics");
        }
    }
}
