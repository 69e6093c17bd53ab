// Stand-in for the maker's framework: Torrozo.Core.RT.Tolerance.RecipeToleranceChecker, watches a step's recipe values against their bands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torrozo.Core.RT.Log;
using Venus_Core;

namespace Torrozo.Core.RT.Tolerance
{
    public class RecipeToleranceChecker
    {
        private readonly string _module;
        private readonly Stopwatch _timer = new Stopwatch();
        private List<ToleranceObject> _objects = new List<ToleranceObject>();
        private int[] _warningCounts = new int[0];
        private int[] _alarmCounts = new int[0];
        private bool[] _warned = new bool[0];
        private bool _isAsync;
        private bool _running;

        /// <summary>
        /// True once every checked value is inside its warning band (or its alarm band when it has
        /// no warning band). Callers set it true before a step that may not start the checker.
        /// </summary>
        public bool IsStable { get; set; } = true;

        public RecipeToleranceChecker(string module)
        {
            _module = module;
        }

        /// <summary>
        /// Starts watching the values, in the order Monitor will pass them. An asynchronous
        /// (wait-for-stable) step only tracks IsStable; a synchronous step raises warnings and
        /// fails on an alarm.
        /// </summary>
        public void Start(List<ToleranceObject> tolerances, bool isAsync)
        {
            _objects = tolerances?.ToList() ?? new List<ToleranceObject>();
            _warningCounts = new int[_objects.Count];
            _alarmCounts = new int[_objects.Count];
            _warned = new bool[_objects.Count];
            _isAsync = isAsync;
            IsStable = !isAsync;
            _running = true;
            _timer.Restart();
        }

        /// <summary>
        /// Checks one sample of each value (same order as given to Start). Returns Failed when a
        /// value of a synchronous step stays outside its alarm band for its check count after the
        /// delay time, otherwise Running.
        /// </summary>
        public RState Monitor(params double[] values)
        {
            if (!_running)
                return RState.Running;

            bool stable = true;
            int n = Math.Min(_objects.Count, values?.Length ?? 0);
            for (int i = 0; i < n; i++)
            {
                var obj = _objects[i];
                double value = values[i];
                double stableRange = obj.Band(obj.WarningRange).HasValue ? obj.WarningRange : obj.AlarmRange;
                if (obj.IsOutOf(value, stableRange))
                    stable = false;

                if (_isAsync || _timer.ElapsedMilliseconds < obj.DelayTime)
                    continue;

                _alarmCounts[i] = obj.IsOutOf(value, obj.AlarmRange) ? _alarmCounts[i] + 1 : 0;
                if (_alarmCounts[i] >= obj.CheckCount)
                {
                    LOG.Write(eEvent.ERR_PROCESS, _module, $"{obj.Name} {value} out of alarm range, setpoint {obj.SetPoint}, range {obj.AlarmRange} ({obj.Mode})");
                    _running = false;
                    return RState.Failed;
                }

                _warningCounts[i] = obj.IsOutOf(value, obj.WarningRange) ? _warningCounts[i] + 1 : 0;
                if (_warningCounts[i] >= obj.CheckCount && !_warned[i])
                {
                    _warned[i] = true;
                    LOG.Write(eEvent.WARN_PROCESS, _module, $"{obj.Name} {value} out of warning range, setpoint {obj.SetPoint}, range {obj.WarningRange} ({obj.Mode})");
                }
            }
            IsStable = stable;
            return RState.Running;
        }

        /// <summary>Stops watching; later Monitor calls report Running until the next Start.</summary>
        public void End()
        {
            _running = false;
            _timer.Stop();
        }
    }
}
