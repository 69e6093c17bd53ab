// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.SignalLightBase, one light of a signal tower.
using System.Diagnostics;
using Torrozo.Core.RT.Device;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// A light keeps its commanded state; a subclass switches the hardware in SetOn, SetOff and
    /// SetBlinking. While blinking, Monitor passes an alternating token every BlinkInterval ms.
    /// </summary>
    public abstract class SignalLightBase : BaseDevice
    {
        private readonly Stopwatch _blink = new Stopwatch();
        private bool _token;

        public TowerLightStatus StateSetPoint { get; private set; } = TowerLightStatus.UNKNOWN;

        public int BlinkInterval { get; set; } = 500;

        protected SignalLightBase(string module, string name)
            : base(module, name, name, "")
        {
        }

        protected abstract void SetOn();
        protected abstract void SetOff();
        protected abstract void SetBlinking(bool token);

        public void SetState(TowerLightStatus state)
        {
            StateSetPoint = state;
            switch (state)
            {
                case TowerLightStatus.ON:
                    _blink.Reset();
                    SetOn();
                    break;
                case TowerLightStatus.BLINKING:
                    _token = true;
                    _blink.Restart();
                    SetBlinking(_token);
                    break;
                default:
                    _blink.Reset();
                    SetOff();
                    break;
            }
        }

        public virtual void Monitor()
        {
            if (StateSetPoint == TowerLightStatus.BLINKING && _blink.ElapsedMilliseconds >= BlinkInterval)
            {
                _token = !_token;
                _blink.Restart();
                SetBlinking(_token);
            }
        }

        /// <summary>Switches the light off.</summary>
        public virtual void Reset()
        {
            SetState(TowerLightStatus.OFF);
        }
    }
}
