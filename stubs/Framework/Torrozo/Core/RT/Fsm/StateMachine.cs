// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.StateMachine<T>, a state machine that dispatches messages on its own thread with its timer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Fsm
{
    /// <summary>
    /// Messages posted are handled in order on the machine's thread; every interval the machine
    /// also handles FSM_MSG.TIMER. For a message, the transition of the current state runs first,
    /// then the any-state transition of that message (both when both exist). A handler returning
    /// true moves to the transition's target (a negative FSM_STATE target keeps the state); false
    /// stays. Entering / leaving a state runs its EnterExitTransition handlers.
    /// </summary>
    public class StateMachine<T> : IStateMachine
    {
        private class Trans
        {
            public FsmFunc Func;
            public int Next;
        }

        private class Msg
        {
            public int Id;
            public object[] Args;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<(int state, int msg), Trans> _transitions = new Dictionary<(int, int), Trans>();
        private readonly Dictionary<int, Trans> _anyState = new Dictionary<int, Trans>();
        private readonly Dictionary<int, FsmFunc> _enter = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, FsmFunc> _exit = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, string> _stateNames = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _msgNames = new Dictionary<int, string>();
        private readonly LinkedList<Msg> _queue = new LinkedList<Msg>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly Stopwatch _inState = Stopwatch.StartNew();
        private readonly int _intervalMs;
        private Thread _thread;
        private volatile bool _stop;
        private volatile int _executing = int.MinValue;
        private bool _repeatedMsg;

        public string Name { get; }
        public int State { get; private set; }
        public int PrevState { get; private set; }
        public int LastMsg { get; private set; } = (int)FSM_MSG.NONE;
        public int ElapsedTime => (int)_inState.ElapsedMilliseconds;
        public bool Running { get; set; }

        public StateMachine(string name, int initState, int intervalMs)
        {
            Name = name;
            State = initState;
            PrevState = initState;
            _intervalMs = Math.Max(1, intervalMs);
        }

        public void Transition(int state, int msg, FsmFunc func, int next)
        {
            lock (_lock)
                _transitions[(state, msg)] = new Trans { Func = func, Next = next };
        }

        public void AnyStateTransition(int msg, FsmFunc func, int next)
        {
            lock (_lock)
                _anyState[msg] = new Trans { Func = func, Next = next };
        }

        public void EnterExitTransition(int state, FsmFunc enter, int msg, FsmFunc exit)
        {
            lock (_lock)
            {
                if (enter != null)
                    _enter[state] = enter;
                if (exit != null)
                    _exit[state] = exit;
            }
        }

        public bool FindTransition(int state, int msg)
        {
            lock (_lock)
                return _transitions.ContainsKey((state, msg)) || _anyState.ContainsKey(msg);
        }

        /// <summary>
        /// Queues the message. Unless repeated messages are enabled, a message equal to one still
        /// queued is dropped.
        /// </summary>
        public void PostMsg(int msg, params object[] args)
        {
            lock (_lock)
            {
                if (!_repeatedMsg && _queue.Any(m => m.Id == msg))
                    return;
                _queue.AddLast(new Msg { Id = msg, Args = args ?? new object[0] });
            }
            _signal.Set();
        }

        /// <summary>True when no such message is queued or being handled.</summary>
        public bool CheckExecuted(int msg)
        {
            lock (_lock)
                return _executing != msg && !_queue.Any(m => m.Id == msg);
        }

        /// <summary>True when no posted message is queued or being handled (the tick does not count).</summary>
        public bool CheckAllMessageProcessed()
        {
            lock (_lock)
                return _queue.Count == 0 && (_executing == int.MinValue || _executing == (int)FSM_MSG.TIMER);
        }

        public void EnableRepeatedMsg(bool enable)
        {
            lock (_lock)
                _repeatedMsg = enable;
        }

        public void MapState(int state, string name)
        {
            lock (_lock)
                _stateNames[state] = name;
        }

        public void MapMessage(int msg, string name)
        {
            lock (_lock)
                _msgNames[msg] = name;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                    return;
                _stop = false;
                _thread = new Thread(Run) { Name = $"FSM {Name}", IsBackground = true };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                _thread = null;
                _stop = true;
            }
            _signal.Set();
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
        }

        private void Run()
        {
            var tick = Stopwatch.StartNew();
            while (!_stop)
            {
                int wait = Math.Max(0, _intervalMs - (int)tick.ElapsedMilliseconds);
                _signal.WaitOne(wait);
                if (_stop)
                    break;
                if (!Running)
                    continue;
                while (!_stop && TakeMessage(out var m))
                    Handle(m.Id, m.Args);
                if (tick.ElapsedMilliseconds >= _intervalMs)
                {
                    tick.Restart();
                    Handle((int)FSM_MSG.TIMER, new object[0]);
                }
            }
        }

        private bool TakeMessage(out Msg m)
        {
            lock (_lock)
            {
                m = _queue.First?.Value;
                if (m == null)
                    return false;
                _queue.RemoveFirst();
                _executing = m.Id;
                return true;
            }
        }

        /// <summary>Handles one message now, on the caller's thread (the machine's thread calls it for each message and tick).</summary>
        public void Handle(int msg, object[] args)
        {
            Trans specific, any;
            lock (_lock)
            {
                _executing = msg;
                _transitions.TryGetValue((State, msg), out specific);
                _anyState.TryGetValue(msg, out any);
            }
            LastMsg = msg;
            try
            {
                if (specific != null)
                    Execute(specific, msg, args);
                if (any != null)
                    Execute(any, msg, args);
            }
            finally
            {
                _executing = int.MinValue;
            }
        }

        private void Execute(Trans t, int msg, object[] args)
        {
            bool ok;
            try
            {
                ok = t.Func == null || t.Func(args);
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Name} state {StateName(State)} message {MsgName(msg)}: ", ex);
                return;
            }
            if (ok && t.Next >= 0 && t.Next != State)
                ChangeState(t.Next, args);
        }

        private void ChangeState(int next, object[] args)
        {
            FsmFunc exit, enter;
            lock (_lock)
            {
                _exit.TryGetValue(State, out exit);
                _enter.TryGetValue(next, out enter);
            }
            try
            {
                exit?.Invoke(args);
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Name} leaving {StateName(State)}: ", ex);
            }
            PrevState = State;
            State = next;
            _inState.Restart();
            try
            {
                enter?.Invoke(args);
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Name} entering {StateName(State)}: ", ex);
            }
        }

        public string StateName(int state)
        {
            lock (_lock)
                return _stateNames.TryGetValue(state, out var n) ? n : state.ToString();
        }

        public string MsgName(int msg)
        {
            if (msg == (int)FSM_MSG.TIMER)
                return "Timer";
            lock (_lock)
                return _msgNames.TryGetValue(msg, out var n) ? n : msg.ToString();
        }
    }
}
