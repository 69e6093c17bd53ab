// Stand-in for the maker's framework: Torrozo.Core.RT.Tolerance.ToleranceChecker, raises when a value stays out of its band too long.
using System.Diagnostics;
using Torrozo.Core.RT.SCCore;

namespace Torrozo.Core.RT.Tolerance
{
    public class ToleranceChecker
    {
        private readonly Stopwatch _outOfBand = new Stopwatch();

        /// <summary>The seconds a value may stay out of band (used until Monitor gives its own time).</summary>
        public double AlarmTime { get; private set; }

        /// <summary>True while the value has been out of band for longer than the time.</summary>
        public bool Result { get; private set; }

        /// <summary>Same as Result: stays true while the checker is triggered.</summary>
        public bool Trig => Result;

        public ToleranceChecker()
        {
        }

        public ToleranceChecker(double alarmTimeSeconds)
        {
            AlarmTime = alarmTimeSeconds;
        }

        public ToleranceChecker(SCConfigItem alarmTimeSeconds) : this(alarmTimeSeconds.DoubleValue)
        {
        }

        /// <summary>Setting it true clears the state (timer and result).</summary>
        public bool RST
        {
            set
            {
                if (value)
                    Clear();
            }
        }

        /// <summary>Clears the state and sets the time.</summary>
        public void Reset(double alarmTimeSeconds)
        {
            AlarmTime = alarmTimeSeconds;
            Clear();
        }

        public void Reset(SCConfigItem alarmTimeSeconds) => Reset(alarmTimeSeconds.DoubleValue);

        /// <summary>
        /// Checks one sample: inside [min, max] clears the state; outside, the state triggers once
        /// the value has been outside for timeSeconds without interruption.
        /// </summary>
        public void Monitor(double value, double min, double max, double timeSeconds)
        {
            AlarmTime = timeSeconds;
            if (value >= min && value <= max)
            {
                Clear();
                return;
            }
            if (!_outOfBand.IsRunning)
                _outOfBand.Restart();
            Result = _outOfBand.Elapsed.TotalSeconds >= timeSeconds;
        }

        private void Clear()
        {
            _outOfBand.Reset();
            Result = false;
        }
    }
}
