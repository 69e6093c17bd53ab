// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.FsmFunc, a transition handler (true: go to the target state).
namespace Torrozo.Core.RT.Fsm
{
    public delegate bool FsmFunc(object[] param);
}
