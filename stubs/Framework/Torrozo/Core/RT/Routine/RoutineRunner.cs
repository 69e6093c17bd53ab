// Stand-in for the maker's framework: Torrozo.Core.RT.Routine.RoutineRunner, runs a routine's steps in order and times them out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Venus_Core;

namespace Torrozo.Core.RT.Routine
{
    /// <summary>
    /// A routine's Monitor rebuilds the whole chain of steps on every call; the runner keys the
    /// steps by their id (an enum member or an int), skips the steps already done, and only works
    /// the current one. A step starts by calling its action once (false fails the routine), then
    /// is done when its condition holds and its delay has passed; if it is not done within its
    /// timeout the routine ends in Timeout. The steps after the current one wait for it, and
    /// start in the same call once it is done. End finishes the routine. Loop steps (LoopStart …
    /// LoopEnd) run again for the count taken when the loop was entered. Stop fails the routine;
    /// from then on (and once ended) every step does nothing.
    /// </summary>
    public class RoutineRunner
    {
        private const int DefaultTimeoutMs = 60000;

        private readonly HashSet<int> _done = new HashSet<int>();
        private readonly Stopwatch _stepTimer = new Stopwatch();
        private int? _current;
        private string _currentName;

        /// <summary>After a loop pass, the loop's first step, which must run before any other.</summary>
        private int? _next;

        private bool _loopActive;
        private int _loopCount;
        private readonly List<int> _loopSteps = new List<int>();

        public RState Status { get; private set; } = RState.Init;

        public ModuleName Module { get; private set; }
        public string Name { get; private set; } = "";

        /// <summary>Milliseconds since the current step started.</summary>
        public int StepElapsedMS => (int)_stepTimer.ElapsedMilliseconds;

        /// <summary>The pass of the running loop, from 0.</summary>
        public int LoopCounter { get; private set; }

        /// <summary>Forgets the steps done and starts the routine over.</summary>
        public RState Start(ModuleName module, string name)
        {
            Reset();
            Module = module;
            Name = name ?? "";
            Status = RState.Running;
            LOG.Write(eEvent.EV_ROUTINE_NOTIFY, Module, $"{Name} started");
            return Status;
        }

        public void Reset()
        {
            _done.Clear();
            _current = null;
            _currentName = null;
            _next = null;
            _stepTimer.Reset();
            _loopActive = false;
            _loopCount = 0;
            _loopSteps.Clear();
            LoopCounter = 0;
            Status = RState.Init;
        }

        /// <summary>Fails the routine with the reason (only while it runs).</summary>
        public void Stop(string reason)
        {
            if (Status != RState.Running)
                return;
            Status = RState.Failed;
            _stepTimer.Stop();
            LOG.Write(eEvent.ERR_ROUTINE_FAILED, Module, $"{Name} stopped{StepText()}: {reason}");
        }

        // ---- plain steps ----

        /// <summary>Runs the action, then waits delayMs.</summary>
        public RoutineRunner Run(object id, Func<bool> action, int delayMs = 0)
            => Step(id, action, null, delayMs, int.MaxValue);

        /// <summary>Runs the action, then waits until check holds, for at most waittimeout ms.</summary>
        public RoutineRunner Run(object id, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => Step(id, action, check, 0, waittimeout);

        /// <summary>As Run, and calls onTimeout once if this step times out.</summary>
        public RoutineRunner Run(object id, Func<bool> action, Func<bool> check, int waittimeout, Action onTimeout)
        {
            bool wasRunning = Status == RState.Running;
            Step(id, action, check, 0, waittimeout);
            if (wasRunning && Status == RState.Timeout && _current == Key(id))
                onTimeout?.Invoke();
            return this;
        }

        public RoutineRunner RunIf(object id, bool condition, Func<bool> action, int delayMs = 0)
            => condition ? Run(id, action, delayMs) : Skip(id);

        public RoutineRunner RunIf(object id, bool condition, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => condition ? Run(id, action, check, waittimeout) : Skip(id);

        /// <summary>Waits until condition holds, for at most delayMs ms.</summary>
        public RoutineRunner Wait(object id, Func<bool> condition, int delayMs = DefaultTimeoutMs)
            => Step(id, null, condition, 0, delayMs);

        public RoutineRunner Delay(object id, int delayMs)
            => Step(id, null, null, delayMs, int.MaxValue);

        /// <summary>The last step: runs the action, waits delayMs (within timeoutMs), then ends the routine.</summary>
        public RoutineRunner End(object id, Func<bool> action, int delayMs = 0, int timeoutMs = int.MaxValue)
            => Step(id, action, null, delayMs, timeoutMs, end: true);

        public RoutineRunner End(object id, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => Step(id, action, check, 0, waittimeout, end: true);

        // ---- loops ----

        /// <summary>First step of each pass; entering the loop takes count (no pass when it is 0 or less).</summary>
        public RoutineRunner LoopStart(object id, string name, int count, Func<bool> action, int delayMs = 0)
            => LoopStep(id, name, count, action, null, delayMs, int.MaxValue);

        public RoutineRunner LoopStart(object id, string name, int count, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => LoopStep(id, name, count, action, check, 0, waittimeout);

        public RoutineRunner LoopRun(object id, Func<bool> action, int delayMs = 0)
            => InLoop(id) ? Step(id, action, null, delayMs, int.MaxValue) : this;

        public RoutineRunner LoopRun(object id, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => InLoop(id) ? Step(id, action, check, 0, waittimeout) : this;

        public RoutineRunner LoopRunIf(object id, bool condition, Func<bool> action, int delayMs = 0)
            => !InLoop(id) ? this : condition ? Step(id, action, null, delayMs, int.MaxValue) : Skip(id);

        public RoutineRunner LoopRunIf(object id, bool condition, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => !InLoop(id) ? this : condition ? Step(id, action, check, 0, waittimeout) : Skip(id);

        public RoutineRunner LoopDelay(object id, int delayMs)
            => InLoop(id) ? Step(id, null, null, delayMs, int.MaxValue) : this;

        /// <summary>Last step of each pass; after it, the loop's steps run again until count passes are done.</summary>
        public RoutineRunner LoopEnd(object id, Func<bool> action, int delayMs = 0)
            => LoopEndStep(id, action, null, delayMs, int.MaxValue);

        public RoutineRunner LoopEnd(object id, Func<bool> action, Func<bool> check, int waittimeout = DefaultTimeoutMs)
            => LoopEndStep(id, action, check, 0, waittimeout);

        private RoutineRunner LoopStep(object id, string name, int count, Func<bool> action, Func<bool> check, int delayMs, int timeoutMs)
        {
            int key = Key(id);
            if (!IsTurnOf(key))
                return this;
            if (!_loopActive)
            {
                if (count <= 0)
                {
                    // Nothing to repeat: the loop's steps are passed over up to its LoopEnd.
                    _loopActive = true;
                    _loopCount = 0;
                    LoopCounter = 0;
                    _loopSteps.Clear();
                    _loopSteps.Add(key);
                    _done.Add(key);
                    return this;
                }
                _loopActive = true;
                _loopCount = count;
                LoopCounter = 0;
                _loopSteps.Clear();
                LOG.Write(eEvent.EV_ROUTINE_NOTIFY, Module, $"{Name}: loop {name} of {count} passes started");
            }
            if (!_loopSteps.Contains(key))
                _loopSteps.Add(key);
            return Step(id, action, check, delayMs, timeoutMs);
        }

        private RoutineRunner LoopEndStep(object id, Func<bool> action, Func<bool> check, int delayMs, int timeoutMs)
        {
            int key = Key(id);
            if (!IsTurnOf(key) || !_loopActive)
                return this;
            if (_loopCount > 0)
            {
                Step(id, action, check, delayMs, timeoutMs);
                if (!_done.Contains(key))
                    return this;
                LoopCounter++;
                if (LoopCounter < _loopCount)
                {
                    // Next pass: the loop's steps run again from LoopStart, on the next call.
                    foreach (int step in _loopSteps)
                        _done.Remove(step);
                    _done.Remove(key);
                    _next = _loopSteps[0];
                    return this;
                }
            }
            else
            {
                _done.Add(key);
            }
            _loopActive = false;
            return this;
        }

        /// <summary>A step inside a loop counts only when the loop runs; in an empty loop it is passed over.</summary>
        private bool InLoop(object id)
        {
            int key = Key(id);
            if (!IsTurnOf(key) || !_loopActive)
                return false;
            if (!_loopSteps.Contains(key))
                _loopSteps.Add(key);
            if (_loopCount <= 0)
            {
                _done.Add(key);
                return false;
            }
            return true;
        }

        // ---- the step itself ----

        /// <summary>True when the step with this key is the one to work now (not done, no other step pending).</summary>
        private bool IsTurnOf(int key)
        {
            if (Status != RState.Running || _done.Contains(key))
                return false;
            if (_next.HasValue && _next.Value != key)
                return false;
            return !_current.HasValue || _current.Value == key;
        }

        private RoutineRunner Skip(object id)
        {
            int key = Key(id);
            if (IsTurnOf(key))
            {
                if (_loopActive && !_loopSteps.Contains(key))
                    _loopSteps.Add(key);
                _done.Add(key);
            }
            return this;
        }

        private RoutineRunner Step(object id, Func<bool> action, Func<bool> check, int delayMs, int timeoutMs, bool end = false)
        {
            int key = Key(id);
            if (!IsTurnOf(key))
                return this;

            if (!_current.HasValue)
            {
                _next = null;
                _current = key;
                _currentName = id?.ToString();
                _stepTimer.Restart();
                bool started;
                try
                {
                    started = action == null || action();
                }
                catch (Exception ex)
                {
                    LOG.WriteExeption($"{Module} {Name} step {_currentName}: ", ex);
                    started = false;
                }
                if (Status != RState.Running)
                    return this;
                if (!started)
                {
                    Status = RState.Failed;
                    _stepTimer.Stop();
                    LOG.Write(eEvent.ERR_ROUTINE_FAILED, Module, $"{Name} failed{StepText()}");
                    return this;
                }
            }

            bool ready;
            try
            {
                ready = check == null || check();
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Module} {Name} step {_currentName}: ", ex);
                Stop("exception in the step's check");
                return this;
            }
            if (Status != RState.Running)
                return this;

            int elapsed = StepElapsedMS;
            if (ready && elapsed >= delayMs)
            {
                _done.Add(key);
                _current = null;
                _currentName = null;
                if (end)
                {
                    Status = RState.End;
                    _stepTimer.Stop();
                    LOG.Write(eEvent.EV_ROUTINE_NOTIFY, Module, $"{Name} finished");
                }
                return this;
            }

            if (elapsed > timeoutMs)
            {
                Status = RState.Timeout;
                _stepTimer.Stop();
                LOG.Write(eEvent.ERR_ROUTINE_FAILED, Module, $"{Name} timed out{StepText()} after {timeoutMs} ms");
            }
            return this;
        }

        private string StepText() => _currentName == null ? "" : $" in step {_currentName}";

        private static int Key(object id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            return Convert.ToInt32(id);
        }
    }
}
