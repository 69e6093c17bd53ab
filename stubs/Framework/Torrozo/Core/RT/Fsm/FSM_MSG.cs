// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.FSM_MSG, the messages the state machine itself uses.
namespace Torrozo.Core.RT.Fsm
{
    /// <summary>Kept far from the modules' own MSG values (which start at 0).</summary>
    public enum FSM_MSG
    {
        /// <summary>No message: a refused request.</summary>
        NONE = -1,

        /// <summary>The periodic tick, delivered every interval.</summary>
        TIMER = 0x7FFF0000,

        /// <summary>Another name of the tick.</summary>
        TIMEOUT = TIMER,

        ALARM = 0x7FFF0001,

        /// <summary>A request accepted without a message to wait for.</summary>
        IGNORED = 0x7FFF0002,
    }
}
