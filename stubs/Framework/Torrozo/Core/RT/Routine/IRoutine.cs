// Stand-in for the maker's framework: Torrozo.Core.RT.Routine.IRoutine, a routine started and then monitored until it ends.
using Venus_Core;

namespace Torrozo.Core.RT.Routine
{
    public interface IRoutine
    {
        RState Start(params object[] objs);
        RState Monitor();
        void Abort();
    }
}
