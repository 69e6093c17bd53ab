/*
 * Declares the contracts and state enums for automatic transfer. IAutoTransfer exposes polling
 * through Monitor, job-completion checks and job lifecycle commands keyed by job name.
 * ISchedulerFACallback receives job and wafer notifications carrying control and process job
 * objects. The enums label load-lock, module and movement states and a four-level priority.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Jobs;
using Venus_Core;
using MECF.Framework.RT.Core;
using MECF.Framework.RT.ModuleLibrary;
using System.Threading;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;
using System.Collections.Generic;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common.Utilities;

namespace Venus_RT.Modules
{
    public interface IAutoTransfer
    {
        bool HasJobRunning { get; }

        Result Monitor();

        /// <summary>
        /// 检查是否还有Job正在运行，如果Job都已经结束，返回true，否则返回false
        /// </summary>
        bool CheckAllJobDone();

        /// <summary>
        /// 检查是否有Job刚刚完成，如果有，返回true，否则返回false
        /// </summary>
        /// <param name="sJobName"></param>
        bool CheckJobJustDone(out string sJobName);

        /// <summary>
        /// Arguments arrive as an untyped params array, so their expected count and types are set
        /// by the implementation, not by this contract.
        /// </summary>
        Result Start(params object[] objs);

        void Map(string moduleName);

        bool CheckRecipeUsedInJob(string pathName);

        bool CheckSequenceUsedInJob(string pathName);

        /// <summary>
        /// Job parameters come as a string-keyed dictionary of objects; the keys are not fixed by
        /// this interface.
        /// </summary>
        void CreateJob(Dictionary<string, object> param);

        /// <summary>
        /// The job commands from here on identify a job only by its name string.
        /// </summary>
        void AbortJob(string jobName);
        
        void StopJob(string jobName);

        void ResumeJob(string jobName);

        void PauseJob(string jobName);

        void StartJob(string jobName);

        void ResetIdlePurgeTime(string module);

        void ResetIdleCleanTime(string module);

        void Clear();
    }

    public interface ISchedulerFACallback
    {
        void JobCreated(ControlJobInfo cj, ProcessJobInfo pj);

        /// <summary>
        /// Unlike the other callbacks, a failed creation is reported with plain module, lot, job
        /// and sequence identifiers rather than job objects.
        /// </summary>
        void JobCreateFailed(string module, string lotID, string jobID, string sequenceID);

        void JobStarted(ControlJobInfo cj, ProcessJobInfo pj);
        void JobStopped(ControlJobInfo cj, ProcessJobInfo pj);
        void JobPaused(ControlJobInfo cj, ProcessJobInfo pj);
        void JobResumed(ControlJobInfo cj, ProcessJobInfo pj);
        void JobAborted(ControlJobInfo cj, ProcessJobInfo pj);
        void JobFinished(ControlJobInfo cj, ProcessJobInfo pj);
        void JobFailed(ControlJobInfo cj, ProcessJobInfo pj);

        /// <summary>
        /// Wafer-level callbacks carry only the control job and a slot number, with no process job.
        /// </summary>
        void JobWaferStart(ControlJobInfo cj, int slotID);
        void JobWaferEnd(ControlJobInfo cj, int slotID);
    }    

    /// <summary>
    /// Values run from StartPump = 0 to Unknow = 6; ModuleStatus reuses these names with other
    /// numbers, e.g. StartPump is 24 there, so convert between them by name, not by cast.
    /// </summary>
    public enum LLStatus
    {
        StartPump = 0,
        Pumping,
        VacReady,
        StartVent,
        Venting,
        AtmReady,
        Unknow
    }

    /// <summary>
    /// Declared without an access modifier, so it is internal; values rise from High = 0 to Stop =
    /// 3.
    /// </summary>
    enum ModulePriority
    {
        High,
        Middle,
        Low,
        Stop
    }

    /// <summary>
    /// Idle = 0 is the default value; Unknown and Error are the last two members, 34 and 35.
    /// </summary>
    public enum ModuleStatus
    {
        Idle,
        WaitMove,
        Moving,
        NotReady,
        WaitProcess,
        StartProcess,
        Processing,
        StartIdleClean,
        IdleClean,
        WaitPreJobClean,
        StartPreJobClean,
        PreJobClean,
        WaitPostJobClean,
        StartPostJobClean,
        PostJobClean,
        WaitWTWClean,
        StartWTWClean,
        WTWClean,
        WaitLongIdleClean,
        StartLongIdleClean,
        LongIdleClean,
        WaitAlign,
        StartAlign,
        Aligning,
        StartPump,
        Pumping,
        VacReady,
        StartVent,
        Venting,
        AtmReady,
        WaitCooling,
        StartCooling,
        Cooling,
        CoolingDone,
        Unknown,
        Error
    }

    /// <summary>
    /// Shares names with ModuleStatus but not values: WaitProcess is 3 here and 4 in ModuleStatus,
    /// so an integer cast between them picks the wrong state.
    /// </summary>
    public enum MovingStatus
    {
        Idle,
        Waiting,
        Moving,
        WaitProcess,
        StartProcess,
        Processing,
        StartIdleClean,
        IdleClean,
        WaitPreJobClean,
        StartPreJobClean,
        PreJobClean,
        WaitPostJobClean,
        StartPostJobClean,
        PostJobClean,
        WaitWTWClean,
        StartWTWClean,
        WTWClean,
        WaitAlign,
        StartAlign,
        Aligning
    }
}
