// Stand-in for the maker's framework: Torrozo.Core.RT.Routine.ICycle, the auto-run cycle (jobs and wafer return) that RouteManager drives.
using System.Collections.Generic;
using Venus_Core;

namespace Torrozo.Core.RT.Routine
{
    public interface ICycle : IRoutine
    {
        RState CycleState { get; }
        MECF.Framework.Common.Jobs.SequenceLLInOutPath LLInOutPath { get; }
        bool HasJobRunning { get; }

        void Clear();
        bool CreateJob(Dictionary<string, object> param, out string reason);
        bool StartJob(string jobName, out string reason);
        bool PauseJob(string jobName, out string reason);
        bool ResumeJob(string jobName, out string reason);
        bool StopJob(string jobName, out string reason);
        bool AbortJob(string jobName, out string reason);
        bool CheckAllJobDone();
        bool CheckJobJustDone(out string sJobName);
        RState CheckManualReturnWafer();
        RState ReturnAllWafers();
        bool ManualReturnWafer(object[] objs);
    }
}
