// Stand-in for the maker's framework: Torrozo.Core.RT.Tolerance.ToleranceObject, one recipe value with its warning and alarm bands.
using System;
using Venus_Core;

namespace Torrozo.Core.RT.Tolerance
{
    public class ToleranceObject
    {
        public string Name { get; }
        public double SetPoint { get; }
        public double WarningRange { get; }
        public double AlarmRange { get; }
        /// <summary>Milliseconds after the start before the value is checked.</summary>
        public int DelayTime { get; }
        public ToleranceMode Mode { get; }
        /// <summary>Checks in a row outside a band before it counts as a warning or an alarm.</summary>
        public int CheckCount { get; }

        public ToleranceObject(string name, double setPoint, double warningRange, double alarmRange, int delayTime, ToleranceMode mode, int checkCount)
        {
            Name = name;
            SetPoint = setPoint;
            WarningRange = warningRange;
            AlarmRange = alarmRange;
            DelayTime = delayTime;
            Mode = mode;
            CheckCount = Math.Max(1, checkCount);
        }

        /// <summary>False for None and Null: such a value is never out of band.</summary>
        public bool IsChecked => Mode != ToleranceMode.None && Mode != ToleranceMode.Null;

        /// <summary>
        /// The allowed deviation for a range: the range itself (Value, Alarm) or that percentage
        /// of the set point (Percent). A range of 0 or less is not checked (null).
        /// </summary>
        public double? Band(double range)
        {
            if (!IsChecked || range <= 0)
                return null;
            return Mode == ToleranceMode.Percent ? Math.Abs(SetPoint) * range / 100.0 : range;
        }

        public bool IsOutOf(double value, double range)
        {
            var band = Band(range);
            return band.HasValue && Math.Abs(value - SetPoint) > band.Value;
        }
    }
}
