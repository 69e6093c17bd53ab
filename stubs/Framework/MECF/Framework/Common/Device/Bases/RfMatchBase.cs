// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.RfMatchBase, the base of the RF match drivers.
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// An RF match. The driver turns <see cref="SetMatchPosition"/> and <see cref="SetMatchMode"/>
    /// into its protocol's commands and the replies into <see cref="TunePosition1"/>,
    /// <see cref="TunePosition2"/>, the tune modes and <see cref="DCBias"/>. The base's position
    /// calls only check and log the request; the drivers send it.
    /// </summary>
    public abstract class RfMatchBase : PolledDeviceBase, IDevice
    {
        protected RfMatchBase()
        {
        }

        protected RfMatchBase(string module, string name)
            : base(module, name, name, name)
        {
        }

        /// <summary>C1 position (0..100) as the match reports it.</summary>
        public float TunePosition1 { get; set; }

        /// <summary>C2 position (0..100) as the match reports it.</summary>
        public float TunePosition2 { get; set; }

        public EnumRfMatchTuneMode TuneMode1 { get; set; }

        public EnumRfMatchTuneMode TuneMode2 { get; set; }

        public float DCBias { get; set; }

        /// <summary>Publishes the [Subscription] properties.</summary>
        public virtual bool Initialize()
        {
            SubscribeDataItems();
            return true;
        }

        public abstract void Monitor();

        /// <summary>Drops set-point commands not sent yet.</summary>
        public virtual void Reset()
        {
            while (SetPointCommandQueue.TryTake(out _))
            {
            }
        }

        public virtual void SetMatchPosition(float c1, float c2, out string reason)
        {
            reason = CheckPosition("C1", c1) + CheckPosition("C2", c2);
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Name} set match position C1 {c1}, C2 {c2}");
        }

        public virtual void SetMatchPositionC1(float c1, out string reason)
        {
            reason = CheckPosition("C1", c1);
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Name} set match position C1 {c1}");
        }

        public virtual void SetMatchPositionC2(float c2, out string reason)
        {
            reason = CheckPosition("C2", c2);
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Name} set match position C2 {c2}");
        }

        public abstract bool SetMatchMode(EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason);

        private static string CheckPosition(string capacitor, float value)
        {
            return value < 0 || value > 100 ? $"{capacitor} position {value} is outside 0..100. " : string.Empty;
        }
    }
}
