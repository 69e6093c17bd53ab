// Stand-in for the maker's framework: Torrozo.Core.RT.Routine.Result, the outcome type that the
// project's IAutoTransfer interface names for Start and Monitor. No code implements that interface
// or reads a value of this type, so it has no members.
namespace Torrozo.Core.RT.Routine
{
    public enum Result
    {
    }
}
