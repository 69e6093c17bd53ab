using System;

namespace Venus_Core
{
    /// <summary>
    /// Serializable, so stored values are the member positions counted from 0. Inserting a member
    /// in the middle changes the meaning of any data already stored.
    /// </summary>
    [Serializable]
    public enum RtState
    {
        Init,
        Initializing,
        Idle,
        Manual,
        Transfer,
        AutoIdle,
        AutoRunning,
        AutoRunningPaused,
        ReturningCassette,
        Cycle,
        PrepareCycle,
        PostCycle,
        SetSpeed,
        Error,
        Reset,
        Processing,
        PostProcess,
        PauseProcess,
        TMCycle,
        SETMCycle,
        SERunning,
        ReturnWafer,
        SETransfer,
        SEReturnWafer,
        Aborting,
        // Appended for RouteManager's state machine.
        Homing,
        Alarm,
        Running,
        ManualTransferring,
        ReturnAllWafer,
        RunningScheduling,
        SEJobRunning
    }

    /// <summary>
    /// Serializable with implicit values counted from 0. New operations should be added at the end
    /// so that the existing numbers do not change.
    /// </summary>
    [Serializable]
    public enum RtOperation
    {
        DeviceOperation,
        LockLid,
        UnlockLid,
        StartPump,
        StartTurboPump,
        Pump,
        PumpLoadLock,
        StopPump,
        GasFlow,
        StopGasFlow,
        Cooling,
        StopCooling,
        RfPower,
        Vent,
        VentLoadLock,
        Purge,
        PurgeLoadLock,
        Abort,
        Heat,
        SetConfig,
        SetPMBChillerState,
        SetHardwareConfig,
        LLPlace,
        LLPick,
        PMPick,
        PMPlace,
        Extend,
        Retract,
        Goto,
        RunRecipe,
        RunCleanRecipe,
        SkipCurrentStep,
        ResumeRecipe,
        AbortRecipe,
        Reset,
        LeakCheck,
        GasLeakCheck,
        DeleteLeakCheck,
        MFCVerification,
        AllMFCVerification,
        SwitchOffBuzzer,
        MoveLiftPin,
        MoveGuidePin,
        StartAutoRun,
        StopAutoRun,
        PauseAutoRun,
        ResumeAutoRun,
        InitAll,
        AckError,
        TmRun,
        TmStop,
        PmAuto,
        PmManual,
        PmError,
        JobAuto,
        JobManual,
        JobRun,
        JobStop,
        JobAbort,
        JobPmLoadRecipe,
        JobTmLoadRecipe,
        JobTmRun,
        JobTmStop,
        JobPmOnline,
        JobPmOffline,
        JobPmProcessDone,
        JobTmRecovered,
        Cycle,
        Online,
        Offline,
        ControlPressure,
        AbortControlPressure,
        Include,
        Exclude,
        PM_Abort,
        PM_ChamberExclude,
        PM_ChamberInclude,
        PM_CyclePurge,
        PM_Error,
        PM_ExecuteRecipe,
        PM_GasFlowing,
        PM_LLPick,
        PM_LLPlace,
        PM_LeakCheck,
        PM_LineOff,
        PM_LineOn,
        PM_MFCVerification,
        PM_PreLaunchPump,
        PM_PumpDown,
        PM_PumpLoadLock,
        PM_PurgeLoadLock,
        PM_RFOn,
        PM_Reset,
        PM_SoakLeakCheck,
        PM_StartClean,
        PM_VentAtm,
        PM_VentLoadLock,
        PM_WaitProceedPump,
        // Appended for the TM and load-lock operations.
        AbortControl,
        Func_InstallModule,
        Func_UninstallModule,
        Home,
        Leak,
        Pick,
        Place,
        Purging,
        StartControlPressure,
        StopControlPressure,
        Swap,
        // Appended for RouteManager.
        MachineParameterSet,
    }

    [Serializable]
    public enum RState
    {
        /// <summary>
        /// Implicit values: Init is 0 and Paused is 5.
        /// </summary>
        Init,
        Running,
        End,
        Failed,
        Timeout,
        Paused,
        /// <summary>
        /// Appended for the process step hooks: Done reports a finished step and Error a failed
        /// one. RecipeStep.Run turns them into End and Failed.
        /// </summary>
        Done,
        Error,
        /// <summary>
        /// Appended for the device drivers (EFEM, robots, aligners). The other spellings they use
        /// name the same states as above, so a driver that sets Run or Idle is seen as Running or
        /// End by the routines that watch it.
        /// </summary>
        Run = Running,
        Idle = End,
        Fault = Failed,
        INIT = Init,
        RUN = Running,
        ERROR = Error,
        RUNOUT = 100,
        Offline,
        ErrorPause,
        /// <summary>
        /// Appended for the TM and load-lock routines and entities: other spellings of End and
        /// Failed.
        /// </summary>
        Finished = End,
        Fail = Failed,
        /// <summary>
        /// Appended for the schedulers and the Kepler2200 dispatcher: a robot standing by, a move
        /// that has arrived and a finished batch are End; a cycle stopped with no job selected is
        /// Paused.
        /// </summary>
        Ready = End,
        Standby = End,
        ARRIVED = End,
        Finish = End,
        STOP = Paused,
        /// <summary>
        /// Appended for the wafer task: a move that has arrived is End, as the dispatcher's ARRIVED.
        /// </summary>
        Ended = End,
    }

    public enum StateData
    {
        RecipeProcessTime,
        RecipeStepNo,
        RecipeStepMode,
        RecipeName,
        RecipeBaseName,
        RecipeStepTimeElapsed,
        RecipeStepTimeSetPoint,
        RecipeStepRfTimeSetPoint,
        RecipeStepElectrodeTemp,
        SmallWafer,
        MidWafer,
        BigWafer,
        RfTimeElapsed,
        PumpTime,
        PMState,
        TMState,
        IsAutoMode,
        IsPmOnline,
        IsTmOnline,
        PMJobState,
        TMJobState,
        PmPlatformState,

        JobState,
        JobTmRecipe,
        JobPmRecipe,
        JobStartTime,
        JobStopTime,
        JobProcessCount,

        IsPumpingOkForProcess,
        IsCoolingOkForProcess,
        IsGasFlowingOkForProcess,
        IsRfPowering,
        TotalCycle,
        ProcessStatus,
        AlarmEvent,
        LeakCheckElapseTime,
        DataLogName,
        LotName,
        CurrentMagazineType,
        SchedulerRecipe,
        SchedulerState,
        SchedulerLoadStationInSubstrate,
        SchedulerRailInSubstrate,
        SchedulerPmSubstrate,
        SchedulerRailOutSubstrate,
        SchedulerLoadStationOutSubstrate,
    }

    /// <summary>
    /// The pressure unit can be driven either by pressure or by valve, matching the
    /// PressureByPressureModeUnit slot at index 0 in every unit layout.
    /// </summary>
    public enum PressureUnitMode
    {
        Pressure,
        Valve,
        ChamberPressure = Pressure,
        PendulumPosition = Valve
    }

    public enum TargetMode
    {
        /// <summary>
        /// Step is 0 and is the default.
        /// </summary>
        Step = 0,
        Cycle,
        TargetPower
    }

    /// <summary>
    /// None is 0 and is the default.
    /// </summary>
    public enum ToleranceMode
    {
        None,
        Value,
        Percent,
        Null,
        Alarm
    }

    public enum WaterFlowMode
    {
        Warning,
        StopCurrentProcess,
        StopNextProcess,
        EQP_Alarm_ProcessNoAction,
        EQP_Alarm_ImmediatelyPause,
        EQP_Alarm_ProcedePauseAfter,
        Alarm,
        Abort,
    }

    /// <summary>
    /// Same names as HighTemperatureHeaterPosition but numbered one lower, because Origin is 0
    /// here.
    /// </summary>
    public enum Suspect
    {
        Origin = 0,
        Position1 = 1,
        Position2 = 2,
        Position3 = 3,
        Position4 = 4,
        Position5 = 5
    }

    public enum ScrubberMode
    {
        Warning,
        StopTranferContinueProcess,
        StopTransferStopProcess,
        Notify,
        Alarm_Pause,
        Alarm,
        Warnning,
        Abort,
    }

    public enum MovementPosition
    {
        Down,
        Up,
        Left,
        Right,
        Middle,
        Unknown,
        Retract
    }

    public enum RecipeType
    {
        Chuck,
        DeChuck,
        Process,
        Clean,
        Dechuck = DeChuck
    }
}
