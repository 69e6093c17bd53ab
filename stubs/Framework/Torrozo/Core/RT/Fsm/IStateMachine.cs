// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.IStateMachine, what an entity uses of its state machine.
namespace Torrozo.Core.RT.Fsm
{
    public interface IStateMachine
    {
        string Name { get; }
        int State { get; }
        int PrevState { get; }
        int LastMsg { get; }

        /// <summary>Milliseconds since the current state was entered.</summary>
        int ElapsedTime { get; }

        /// <summary>Whether the machine processes messages and ticks.</summary>
        bool Running { get; set; }

        void Transition(int state, int msg, FsmFunc func, int next);
        void AnyStateTransition(int msg, FsmFunc func, int next);
        void EnterExitTransition(int state, FsmFunc enter, int msg, FsmFunc exit);

        bool FindTransition(int state, int msg);
        void PostMsg(int msg, params object[] args);
        bool CheckExecuted(int msg);

        /// <summary>Whether no posted message is queued or being handled (the tick aside).</summary>
        bool CheckAllMessageProcessed();
        void EnableRepeatedMsg(bool enable);
        void MapState(int state, string name);
        void MapMessage(int msg, string name);

        void Start();
        void Stop();
    }
}
