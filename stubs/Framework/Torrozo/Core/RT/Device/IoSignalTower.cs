// Stand-in for the maker's framework: Torrozo.Core.RT.Device.IoSignalTower, a tower light on digital outputs.
using System.Diagnostics;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// Tower light with outputs doRed, doYellow, doGreen, doBlue, doBuzzer (each optional).
    /// BuzzerBlinking toggles the buzzer every 500 ms, from Monitor, for the given seconds.
    /// </summary>
    public class IoSignalTower : BaseDevice, IDevice
    {
        private readonly DOAccessor _doRed;
        private readonly DOAccessor _doYellow;
        private readonly DOAccessor _doGreen;
        private readonly DOAccessor _doBlue;
        private readonly DOAccessor _doBuzzer;

        private readonly Stopwatch _blink = new Stopwatch();
        private double _blinkSeconds;
        private long _lastToggle;

        public IoSignalTower(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            _doRed = ParseDoNode("doRed", node, ioModule);
            _doYellow = ParseDoNode("doYellow", node, ioModule);
            _doGreen = ParseDoNode("doGreen", node, ioModule);
            _doBlue = ParseDoNode("doBlue", node, ioModule);
            _doBuzzer = ParseDoNode("doBuzzer", node, ioModule);
        }

        private static bool On(DOAccessor d) => d != null && d.Value;

        private static void Set(DOAccessor d, bool on)
        {
            if (d != null)
                d.SetValue(on, out _);
        }

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => new AITSignalTowerData
            {
                IsRedLightOn = On(_doRed),
                IsYellowLightOn = On(_doYellow),
                IsGreenLightOn = On(_doGreen),
                IsBlueLightOn = On(_doBlue),
                IsWhiteLightOn = false,
                IsBuzzerOn = On(_doBuzzer),
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        /// <summary>Blinks the buzzer for time seconds.</summary>
        public void BuzzerBlinking(double time)
        {
            _blinkSeconds = time;
            _lastToggle = 0;
            _blink.Restart();
            Set(_doBuzzer, true);
        }

        public void SwitchOnBuzzerAndRed()
        {
            _blink.Reset();
            Set(_doRed, true);
            Set(_doBuzzer, true);
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Module}.{Name} red light and buzzer on");
        }

        public void Monitor()
        {
            if (!_blink.IsRunning)
                return;
            long ms = _blink.ElapsedMilliseconds;
            if (ms >= _blinkSeconds * 1000)
            {
                _blink.Reset();
                Set(_doBuzzer, false);
                return;
            }
            if (ms - _lastToggle >= 500)
            {
                _lastToggle = ms;
                Set(_doBuzzer, !On(_doBuzzer));
            }
        }

        /// <summary>Stops blinking and silences the buzzer.</summary>
        public void Reset()
        {
            _blink.Reset();
            Set(_doBuzzer, false);
        }

        public void Terminate()
        {
            _blink.Reset();
            Set(_doRed, false);
            Set(_doYellow, false);
            Set(_doGreen, false);
            Set(_doBlue, false);
            Set(_doBuzzer, false);
        }
    }
}
