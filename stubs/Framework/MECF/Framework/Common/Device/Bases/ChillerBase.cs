// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.ChillerBase, the base of the chiller drivers.
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// A chiller on a serial link. The driver turns <see cref="SetChillerOnOff"/> and
    /// <see cref="SetChillerTemp"/> into its protocol's commands and its replies into
    /// <see cref="IsRunning"/>, <see cref="IsError"/> and the feedback temperatures.
    /// </summary>
    public abstract class ChillerBase : PolledDeviceBase, IDevice
    {
        protected ChillerBase()
        {
        }

        protected ChillerBase(string module, string name, string display, string deviceId)
            : base(module, name, display, deviceId)
        {
        }

        public virtual bool IsRunning { get; set; }

        public virtual bool IsError { get; set; }

        public abstract float CoolantInletTcFeedback { get; }

        public abstract float CoolantOutletTcFeedback { get; }

        /// <summary>The chiller's temperature: by default its coolant outlet feedback.</summary>
        public virtual float Temperature => CoolantOutletTcFeedback;

        public abstract AITChillerData DeviceData { get; }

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

        /// <summary>Sets the temperature: <paramref name="value"/> less <paramref name="offset"/> is what the chiller is sent.</summary>
        public abstract void SetChillerTemp(float value, float offset);

        public abstract void SetChillerOnOff(bool on);
    }
}
