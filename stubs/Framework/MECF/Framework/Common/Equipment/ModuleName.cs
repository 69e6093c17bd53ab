// Stand-in for the maker's framework: MECF.Framework.Common.Equipment.ModuleName, the modules of the tool.
namespace MECF.Framework.Common.Equipment
{
    /// <summary>
    /// Every module name the program uses. The load ports are LP1..LP3 with the values 1..3 (the
    /// EFEM indexes its load ports by value - 1); LoadPort1..3 are other names of the same values.
    /// A module with several names has one value, so comparisons, switches and wafer places hold
    /// under any of them. Enum.ToString of such a value gives any one of its names, differently by
    /// runtime: the module's name is the first declared (ModuleHelper.Name: LP1, TMRobot, EFEMRobot),
    /// log sources print it, and settings, data and operation names match a module under any of its
    /// names (ModuleHelper.KeyComparer), so "TMRobot01.HomeTimeout" reads "TMRobot.HomeTimeout".
    /// </summary>
    public enum ModuleName
    {
        NA = 0,
        LP1 = 1,
        LP2 = 2,
        LP3 = 3,
        LoadPort1 = LP1,
        LoadPort2 = LP2,
        LoadPort3 = LP3,

        System,
        RT,

        // Process modules
        PMA, PMB, PMC, PMD, PME, PMF,
        PM1, PM2, PM3, PM4, PM5, PM6, PM7, PM8, PM9,

        // Transfer module and its robot
        TM, TMRobot, VACRobot, TMPurge, TMRotation, TMLoadLockA, TMLoadLockB, TransferModule1,

        // Load locks
        LLA, LLB, LLC, LL1, LL2, LoadLock1, LoadLock2, Loadlock2, LoadLockA, LoadLockB, LoadLockLA, LoadLockLB,

        // EFEM and its robot, aligners, buffers
        EFEM, EfemController, EFEMRobot, Blade1,
        Aligner, Aligner1, Aligner2, Aligner3, Aligner5, FrogLeg1, FrogLeg2,
        Cooling1, Cooling2, OptCooling1, OptCooling2, CoolDownStage1, CoolDownStage2, Buffer, RB1Buffer,

        // Other load port names
        LPA, LPB, PortA, PortB, PortC, P1, P2, P3,

        SignalTower,

        // Other names of the same robots, declared last so that no value above follows them. The
        // program names each robot several ways: the TM robot TMRobot, CTC (TransferModule hands
        // out its scheduler for CTC) and TMRobot01; the EFEM robot EFEMRobot (the alarm source the
        // loader names), EfemRobot (its wafer slots), FrontRobot (the installed flag), Robot and
        // AFEM. A module is installed when the System.SetUp.<name>.IsInstalled of any name is true.
        CTC = TMRobot,
        TMRobot01 = TMRobot,
        EfemRobot = EFEMRobot,
        FrontRobot = EFEMRobot,
        Robot = EFEMRobot,
        AFEM = EFEMRobot,
    }
}
