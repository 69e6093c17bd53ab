// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.RfPowerBase, the base of the RF generator drivers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// An RF generator. The driver turns <see cref="SetPowerOnOff"/> and <see cref="SetPower"/>
    /// into its protocol's commands and the replies into <see cref="IsPowerOn"/>,
    /// <see cref="ForwardPower"/> and <see cref="ReflectPower"/>. <see cref="Monitor"/> watches the
    /// forward power against the set point while RF is on (settings
    /// "&lt;Module&gt;.&lt;Name&gt;.PowerAlarmRange/PowerAlarmTime" and, if present,
    /// "PowerWarningRange/PowerWarningTime") and logs once per excursion.
    /// </summary>
    public abstract class RfPowerBase : PolledDeviceBase, IDevice
    {
        private readonly R_TRIG _alarmTrigger = new R_TRIG();
        private readonly R_TRIG _warningTrigger = new R_TRIG();

        protected SCConfigItem _scEnableCalibration;
        /// <summary>"sent#delivered;sent#delivered;..." pairs in watts, e.g. "100#95;500#480;1000#970".</summary>
        protected SCConfigItem _scCalibrationTable;
        protected SCConfigItem _scRFPhysicalMaxPower;
        protected SCConfigItem _scCurrentRFMaxPower;

        protected ToleranceChecker _alarmChecker = new ToleranceChecker();
        protected ToleranceChecker _warningChecker = new ToleranceChecker();

        protected RfPowerBase()
        {
        }

        protected RfPowerBase(string module, string name)
            : base(module, name, name, name)
        {
        }

        /// <summary>Full-scale power, from "&lt;Module&gt;.&lt;Name&gt;.PowerRange".</summary>
        public virtual float ScalePower
        {
            get
            {
                string key = $"{Module}.{Name}.PowerRange";
                return SC.ContainsItem(key) ? (float)SC.GetValue<double>(key) : 0f;
            }
        }

        public virtual bool IsPowerOn { get; set; }
        public virtual bool IsError { get; set; }
        public virtual bool IsMatchOn { get; set; }
        public virtual bool IsMatchError { get; set; }

        public virtual float ForwardPower { get; set; }
        public float ReflectPower { get; set; }
        public float PowerSetPoint { get; set; }

        public EnumRfPowerControlMode ControlMode { get; set; }
        public EnumRfPowerWorkMode WorkMode { get; set; }

        // Positions and Vpp of a match the generator drives itself.
        public float CLoad { get; set; }
        public float CTune { get; set; }
        public float CLoadSet { get; set; }
        public float CTuneSet { get; set; }
        public double VPP { get; set; }

        /// <summary>Publishes the [Subscription] properties.</summary>
        public virtual bool Initialize()
        {
            SubscribeDataItems();
            return true;
        }

        public virtual void Monitor()
        {
            if (!IsPowerOn || PowerSetPoint <= 0)
            {
                _alarmChecker.RST = true;
                _warningChecker.RST = true;
                _alarmTrigger.CLK = false;
                _warningTrigger.CLK = false;
                return;
            }
            if (CheckPower(_alarmChecker, _alarmTrigger, "PowerAlarmRange", "PowerAlarmTime"))
                LOG.Write(eEvent.ERR_RF, Module, $"{Name} forward power {ForwardPower:0} out of range [{PowerSetPoint - Setting("PowerAlarmRange"):0},{PowerSetPoint + Setting("PowerAlarmRange"):0}] in {Setting("PowerAlarmTime"):0} seconds");
            if (CheckPower(_warningChecker, _warningTrigger, "PowerWarningRange", "PowerWarningTime"))
                LOG.Write(eEvent.WARN_RF, Module, $"{Name} forward power {ForwardPower:0} out of range [{PowerSetPoint - Setting("PowerWarningRange"):0},{PowerSetPoint + Setting("PowerWarningRange"):0}] in {Setting("PowerWarningTime"):0} seconds");
        }

        public virtual void Reset()
        {
            _alarmChecker.RST = true;
            _warningChecker.RST = true;
            _alarmTrigger.RST = true;
            _warningTrigger.RST = true;
        }

        public abstract bool SetPowerOnOff(bool on, out string str);

        public abstract void SetPower(float val);

        /// <summary>A generator that can switch its command source overrides this; the base refuses.</summary>
        public virtual void SetCommunicationMode(int mode)
        {
            NotSupported($"communication mode {mode}");
        }

        /// <summary>For a generator that drives its own match; the base refuses.</summary>
        public virtual bool SetMatchingAutoMode(bool on, out string str)
        {
            str = NotSupported("matching auto mode");
            return false;
        }

        /// <summary>For a generator that drives its own match; the base refuses.</summary>
        public virtual bool SetMatchPosition(double c1, double c2, out string reason)
        {
            reason = NotSupported("match position");
            return false;
        }

        public virtual void SetPulseMode(bool on)
        {
            NotSupported("pulse mode");
        }

        public virtual void SetPulseRateFreq(int nFreq)
        {
            NotSupported("pulse frequency");
        }

        public virtual void SetPulseDutyCycle(int percentage)
        {
            NotSupported("pulse duty cycle");
        }

        /// <summary>A driver that keeps on-time statistics reloads them here; the base keeps none.</summary>
        public virtual void ResetRFStats()
        {
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Module}.{Name} keeps no RF statistics");
        }

        /// <summary>
        /// With calibration enabled and a table set: <paramref name="output"/> true turns a wanted
        /// delivered power into the value to send; false turns a value the generator reports into
        /// delivered power. Linear between the table's points (and through 0), extended past its
        /// last point. Otherwise the value is returned as it is.
        /// </summary>
        protected float CalibrationData(float value, bool output = false)
        {
            if (_scEnableCalibration == null || !_scEnableCalibration.BoolValue || _scCalibrationTable == null)
                return value;
            var points = ParseCalibrationTable(_scCalibrationTable.StringValue);
            if (points.Count == 0)
                return value;
            points.Insert(0, Tuple.Create(0.0, 0.0));
            // Item1 = sent, Item2 = delivered.
            Func<Tuple<double, double>, double> from = output ? p => p.Item2 : p => p.Item1;
            Func<Tuple<double, double>, double> to = output ? p => p.Item1 : p => p.Item2;
            var ordered = points.OrderBy(from).ToList();
            int i = 1;
            while (i < ordered.Count - 1 && from(ordered[i]) < value)
                i++;
            var a = ordered[i - 1];
            var b = ordered[i];
            double span = from(b) - from(a);
            if (span == 0)
                return (float)to(b);
            return (float)(to(a) + (value - from(a)) * (to(b) - to(a)) / span);
        }

        private static List<Tuple<double, double>> ParseCalibrationTable(string table)
        {
            var points = new List<Tuple<double, double>>();
            foreach (var entry in (table ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('#');
                if (parts.Length == 2
                    && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double sent)
                    && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double delivered))
                {
                    points.Add(Tuple.Create(sent, delivered));
                }
            }
            return points;
        }

        private bool CheckPower(ToleranceChecker checker, R_TRIG trigger, string rangeKey, string timeKey)
        {
            if (!SC.ContainsItem($"{Module}.{Name}.{rangeKey}") || !SC.ContainsItem($"{Module}.{Name}.{timeKey}"))
                return false;
            double range = Setting(rangeKey);
            checker.Monitor(ForwardPower, PowerSetPoint - range, PowerSetPoint + range, Setting(timeKey));
            trigger.CLK = checker.Trig;
            return trigger.Q;
        }

        private double Setting(string key)
        {
            return SC.GetValue<double>($"{Module}.{Name}.{key}");
        }

        private string NotSupported(string what)
        {
            string reason = $"{Module}.{Name} does not support {what}";
            LOG.Write(eEvent.WARN_DEVICE_INFO, Module, reason);
            return reason;
        }
    }
}
