// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.Entity, base of the module entities built on a state machine.
using System;

namespace Torrozo.Core.RT.Fsm
{
    /// <summary>
    /// A subclass creates its machine in fsm, registers its transitions with the methods below and
    /// sets Running; Initialize runs Init and starts the machine's thread.
    /// </summary>
    public abstract class Entity
    {
        protected IStateMachine fsm;

        /// <summary>
        /// The entity's own running flag, set and cleared by the subclasses as they work (PMEntity
        /// clears it on entering Idle and Error, TMEntity sets it when it posts a message). It does
        /// not gate the machine: once Initialize has started it, the machine handles its messages
        /// and ticks until Terminate.
        /// </summary>
        public bool Running { get; set; }

        /// <summary>The state number of the machine (-1 before it exists).</summary>
        public int FsmState => fsm?.State ?? -1;

        private readonly System.Collections.Generic.Dictionary<int, int> _stateTimes = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Milliseconds until the current state is expected to end: the time it lasted when last
        /// marked (MarkStateTime) less the time spent in it so far; 0 when never marked or overdue.
        /// </summary>
        public virtual int TimeToReady
        {
            get
            {
                if (fsm == null)
                    return 0;
                lock (_stateTimes)
                    return _stateTimes.TryGetValue(fsm.State, out int lasted) ? Math.Max(0, lasted - fsm.ElapsedTime) : 0;
            }
        }

        /// <summary>Records how long the current state has lasted, as the estimate TimeToReady uses next time.</summary>
        protected void MarkStateTime()
        {
            if (fsm == null)
                return;
            lock (_stateTimes)
                _stateTimes[fsm.State] = fsm.ElapsedTime;
        }

        /// <summary>Runs Init; when it succeeds, starts the machine's thread.</summary>
        public bool Initialize()
        {
            if (!Init())
                return false;
            if (fsm != null)
            {
                fsm.Running = true;
                fsm.Start();
            }
            return true;
        }

        public virtual void Terminate()
        {
            fsm?.Stop();
        }

        protected virtual bool Init() => true;

        protected void Transition<TState, TMsg, TNext>(TState state, TMsg msg, FsmFunc func, TNext next)
            => fsm.Transition(ToInt(state), ToInt(msg), func, ToInt(next));

        protected void AnyStateTransition<TMsg, TNext>(TMsg msg, FsmFunc func, TNext next)
            => fsm.AnyStateTransition(ToInt(msg), func, ToInt(next));

        protected void EnterExitTransition<TState, TMsg>(TState state, FsmFunc enter, TMsg msg, FsmFunc exit = null)
            => fsm.EnterExitTransition(ToInt(state), enter, ToInt(msg), exit);

        protected void MapState(int state, string name) => fsm.MapState(state, name);

        protected void MapMessage(int msg, string name) => fsm.MapMessage(msg, name);

        /// <summary>Queues the message for the machine.</summary>
        public void PostMsg<TMsg>(TMsg msg, params object[] args) => fsm.PostMsg(ToInt(msg), args);

        private static int ToInt<TValue>(TValue value) => Convert.ToInt32(value);
    }
}
