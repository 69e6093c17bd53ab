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
        Aborting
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
        Exclude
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
        Error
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
        Valve
    }

    public enum TargetMode
    {
        /// <summary>
        /// Step is 0 and is the default.
        /// </summary>
        Step = 0,
        Cycle
    }

    /// <summary>
    /// None is 0 and is the default.
    /// </summary>
    public enum ToleranceMode
    {
        None,
        Value,
        Percent
    }

    public enum WaterFlowMode
    {
        Warning,
        StopCurrentProcess,
        StopNextProcess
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
        StopTransferStopProcess
    }

    public enum MovementPosition
    {
        Down,
        Up,
        Left,
        Right,
        Middle,
        Unknown
    }

    public enum RecipeType
    {
        Chuck,
        DeChuck,
        Process,
        Clean
    }
}
