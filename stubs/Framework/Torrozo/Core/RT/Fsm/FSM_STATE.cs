// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.FSM_STATE, the state machine's special states.
namespace Torrozo.Core.RT.Fsm
{
    /// <summary>Negative, so apart from the modules' states; as a transition target each means "stay in the current state".</summary>
    public enum FSM_STATE
    {
        STATE_ANY = -1,
        SAME = -2,
        IGNORED = -3,
        DEFAULT_STATE = -4,
    }
}
