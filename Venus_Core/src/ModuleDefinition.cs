/*
 * Holds the numeric vocabularies for chambers, recipe units, devices, valves, step kinds and
 * module states; nothing here runs, so each meaning lives in the integer a member converts to.
 * Several enums fix early values by hand and then let later members count on from the last fixed
 * one, which makes the position of every appended member part of its number. Many names recur
 * across enums with different numbers, so the same integer names different members depending on
 * which enum reads it.
 */
namespace Venus_Core {
    /// <summary>
    /// Values 1 through 9 are set by hand and every later member counts on from 9, so SPS is 10,
    /// Closed is 11 and JET_PM, the last, is 49.
    /// </summary>
    public enum JetChamber {
        Kepler2300 = 1,
        Kepler2200A = 2,
        Kepler2200B = 3,
        VenusSE = 4,
        VenusDE = 5,
        /// <summary>
        /// None is 6, not 0, and no member has the value 0, so default(JetChamber) or an unset
        /// field of this type matches no name.
        /// </summary>
        None = 6,
        JetPM1 = 7,
        JetPM2 = 8,
        JetPM3 = 9,
        /// <summary>
        /// Implicit numbering starts here at 10; inserting or moving a member anywhere from here
        /// down changes the value of every member after it.
        /// </summary>
        SPS,
        Closed,
        PendulumPumping,
        JetA,
        ANCHOR,
        BCl3,
        COOL,
        Cascade,
        Chamber1,
        Chamber2,
        Chamber3,
        Chamber4,
        Chamber5,
        HEAT,
        HighTempChamberPilot,
        HighTempChamberTorch,
        HydrogenDescum,
        InductivelyCoupledPlasma,
        KEPLER2200,
        LowTempChamberPilot,
        LowTempChamberTorch,
        MONARCH,
        MiddleTemp2,
        Ox_RT,
        PM3,
        PM4,
        PM9,
        PMC,
        PMD,
        RT,
        RT_Pro,
        UNKNOWN,
        VLPM,
        VVPM,
        VenusTX,
        VenusTY,
        Normal,
        With_Heater,
        Without_Heater,
        JET_PM,
    }

    /// <summary>
    /// Values run 0 to 6 with no gaps, all set explicitly, so reordering the lines does not change
    /// any number.
    /// </summary>
    public enum ProcessModule {
        Pressure = 0,
        TCP = 1,
        Bias = 2,
        Gas = 3,
        ESC = 4,
        Process = 5,
        Compound = 6,
    }

    /// <summary>
    /// Kepler2200AUnits and Kepler2200BUnits agree on 0 to 2 only; from 3 on the two layouts
    /// differ.
    /// </summary>
    public enum Kepler2200AUnits {
        Kepler2200PressureByPressureModeUnit = 0,
        Kepler2200GasControlUnit = 1,
        HeaterUnit = 2,
        RFUnit = 3
    }

    public enum Kepler2200BUnits {
        Kepler2200PressureByPressureModeUnit = 0,
        Kepler2200GasControlUnit = 1,
        HeaterUnit = 2,
        /// <summary>
        /// RFBoxUnit takes 3, which moves RFUnit to 4; a stored 3 is RFUnit when read as
        /// Kepler2200AUnits but RFBoxUnit when read as this enum.
        /// </summary>
        RFBoxUnit = 3,
        RFUnit = 4
    }

    /// <summary>
    /// Five units from 0 to 4; Kepler2300CleanRecipeUints drops BiasUnit, so GasControlUnit and
    /// ProcessKitUnit sit one lower there (2 and 3 instead of 3 and 4).
    /// </summary>
    public enum Kepler2300Uints {
        PressureByPressureModeUnit = 0,
        TCPUnit = 1,
        BiasUnit = 2,
        GasControlUnit = 3,
        ProcessKitUnit = 4
    }

    /// <summary>
    /// Same order as Kepler2300Uints without BiasUnit, and the same names and numbers as
    /// VenusCleanRecipeUnits.
    /// </summary>
    public enum Kepler2300CleanRecipeUints {
        PressureByPressureModeUnit = 0,
        TCPUnit = 1,
        GasControlUnit = 2,
        ProcessKitUnit = 3
    }

    /// <summary>
    /// ESCHVUnit at 4 pushes ProcessKitUnit to 5, one past its number in Kepler2300Uints.
    /// </summary>
    public enum VenusUnits {
        PressureByPressureModeUnit = 0,
        TCPUnit = 1,
        BiasUnit = 2,
        GasControlUnit = 3,
        ESCHVUnit = 4,
        ProcessKitUnit = 5
    }

    /// <summary>
    /// Keeps the VenusUnits layout up to 4, adds HeliumPumpUnit at 5 and so moves ProcessKitUnit to
    /// 6; the gas unit keeps number 3 under the name VenusSEGasControlUnit.
    /// </summary>
    public enum VenusSEUnits {
        PressureByPressureModeUnit = 0,
        TCPUnit = 1,
        BiasUnit = 2,
        VenusSEGasControlUnit = 3,
        ESCHVUnit = 4,
        HeliumPumpUnit = 5,
        ProcessKitUnit = 6
    }

    /// <summary>
    /// Same numbers as VenusSEUnits except that MagnetUnit takes 1, where the SE and plain Venus
    /// layouts have TCPUnit.
    /// </summary>
    public enum VenusDEUnits {
        PressureByPressureModeUnit = 0,
        MagnetUnit = 1,
        BiasUnit = 2,
        VenusDEGasControlUnit = 3,
        ESCHVUnit = 4,
        HeliumPumpUnit = 5,
        ProcessKitUnit = 6
    }

    /// <summary>
    /// Numbering identical to VenusDEUnits; only the member at 4 is named ESCHV8InchUnit instead of
    /// ESCHVUnit.
    /// </summary>
    public enum VenusDE8InchUnits {
        PressureByPressureModeUnit = 0,
        MagnetUnit = 1,
        BiasUnit = 2,
        VenusDEGasControlUnit = 3,
        ESCHV8InchUnit = 4,
        HeliumPumpUnit = 5,
        ProcessKitUnit = 6
    }

    public enum VenusCleanRecipeUnits {
        PressureByPressureModeUnit = 0,
        TCPUnit = 1,
        GasControlUnit = 2,
        ProcessKitUnit = 3
    }

    /// <summary>
    /// Backed by int explicitly; None is 2, the highest value, so default(JetTMType) is Venus
    /// rather than None.
    /// </summary>
    public enum JetTMType : int {
        Venus = 0,
        VenusSE = 1,
        None = 2
    }

    /// <summary>
    /// Members from ValveMfc1 through LLBVentExhaustValve carry fixed numbers 0 to 218 with no
    /// gaps; everything from ALID on is numbered implicitly, running from 219 up to PMTVP at 324.
    /// </summary>
    public enum VenusDevice {
        ValveMfc1 = 0,
        ValveMfc2 = 1,
        ValveMfc3 = 2,
        ValveMfc4 = 3,
        ValveMfc5 = 4,
        ValveMfc6 = 5,
        ValveMfc7 = 6,
        ValveMfc8 = 7,
        ValveMfc9 = 8,
        ValveMfc10 = 9,
        ValveMfc11 = 10,
        ValveMfc12 = 11,
        /// <summary>
        /// ValvePVN21 is 12 here but 8 in Kepler2300Device, because this enum has twelve MFC valves
        /// ahead of it instead of eight.
        /// </summary>
        ValvePVN21 = 12,
        ValvePVN22 = 13,
        ValvePV11 = 14,
        ValvePV12 = 15,
        ValvePV21 = 16,
        ValvePV22 = 17,
        ValvePV31 = 18,
        ValvePV32 = 19,
        ValvePV41 = 20,
        ValvePV42 = 21,
        ValvePV51 = 22,
        ValvePV52 = 23,
        ValvePV61 = 24,
        ValvePV62 = 25,
        ValvePV71 = 26,
        ValvePV72 = 27,
        ValvePV81 = 28,
        ValvePV82 = 29,
        ValvePV91 = 30,
        ValvePV92 = 31,
        ValvePVA1 = 32,
        ValvePVA2 = 33,
        ValvePVB1 = 34,
        ValvePVB2 = 35,
        ValvePVC1 = 36,
        ValvePVC2 = 37,
        /// <summary>
        /// ValvePV14 comes after ValvePVC2 at 38 rather than beside ValvePV11 and ValvePV12, so the
        /// values do not follow the order of the names.
        /// </summary>
        ValvePV14 = 38,

        ValveN2 = 39,
        ValveO2 = 40,
        ValvePVHe1 = 41,
        ValvePVHe2 = 42,
        ValvePVHe3 = 43,
        ValveHeISO = 44,
        ValveMainPurge = 45,
        ValveSecondPurge = 46,
        ValvePVHe4 = 47,
        ValveHeISOOut = 48,

        ValveGasFinal = 49,

        ValveSoftPump = 50,
        ValveFastPump = 51,
        ValveCHBPurge = 52,

        ValveTurboPumpPumping = 53,
        ValveTurboPumpPurge = 54,
        ValveGuage = 55,
        ValveLoadlockVent = 56,
        ValveLoadlockPumping = 57,
        ValvePurge = 58,
        ValveN2Purge1 = 59,
        ValveN2Purge2 = 60,
        ValvePenningGauge = 61,

        MfcGas1 = 62,
        MfcGas2 = 63,
        MfcGas3 = 64,
        MfcGas4 = 65,
        MfcGas5 = 66,

        GasStick1 = 67,
        GasStick2 = 68,
        GasStick3 = 69,

        TemperatureControl = 70,
        ChamberLid = 71,
        ATM_SW = 72,
        VAC_SW = 73,
        WaterFlow_SW = 74,
        N2_Pressure = 75,

        ProcessGauge = 76,
        PressureGauge = 77,
        ForelineGauge = 78,

        MainPump = 79,
        Chiller = 80,
        InnerChiller = 81,
        OuterChiller = 82,
        TopChiller = 83,
        WallChiller = 84,

        Rf = 85,
        BiasRf = 86,

        Match = 87,
        BiasMatch = 88,
        RFBox = 89,

        PressureControl = 90,
        ThrottleValve = 91,
        HeaterChamber = 92,
        ForelineHeater = 93,

        Heartbeat = 94,
        ResetPlcSignal = 95,
        LiftPin = 96,
        SlitDoor = 97,
        SmallPin = 98,
        MediumPin = 99,
        LoadLockArm = 100,

        StatisticsRfOnTime = 101,
        StatisticsPumpOnTime = 102,
        PlcDateTime = 103,

        Lid = 104,
        LidLoadlock = 105,
        LidLocker = 106,
        ESCHV = 107,
        PendulumValve = 108,

        /// <summary>
        /// ValveMfc1 to ValveMfc8 have the same numbers here and in Kepler2300Device, but many
        /// later shared names differ: TurboPump is 109 here and 72 there.
        /// </summary>
        TurboPump = 109,
        EndPoint = 110,

        TMLid = 111,
        LLALid = 112,
        LLBLid = 113,
        LLATSlitDoor = 114,
        LLBTSlitDoor = 115,
        LLAESlitDoor = 116,
        LLBESlitDoor = 117,
        VCESlitDoor = 118,

        VCESoftPumpValve = 119,
        VCEFastPumpValve = 120,
        VCESoftVentValve = 121,
        VCEFastVentValve = 122,
        VCEATMSensor = 123,
        TMATMSensor = 124,

        VCEVACSensor = 125,
        TMVACSensor = 126,

        VCESlitDoorOpenEnable = 127,
        TMExtendVCEEnable = 128,

        VCEASlitDoor = 129,
        VCEBSlitDoor = 130,
        VCEASoftPumpValve = 131,
        VCEBSoftPumpValve = 132,
        VCEAFastPumpValve = 133,
        VCEBFastPumpValve = 134,
        VCEASoftVentValve = 135,
        VCEBSoftVentValve = 136,
        VCEAFastVentValve = 137,
        VCEBFastVentValve = 138,
        VCEAATMSensor = 139,
        VCEBATMSensor = 140,
        VCEASlitDoorOpenEnable = 141,
        VCEBSlitDoorOpenEnable = 142,

        PMASlitDoor = 143,
        PMBSlitDoor = 144,
        PMCSlitDoor = 145,
        PMDSlitDoor = 146,
        PMASlitDoorOpenEnable = 147,
        PMBSlitDoorOpenEnable = 148,
        PMCSlitDoorOpenEnable = 149,
        PMDSlitDoorOpenEnable = 150,
        TMExtendPMAEnable = 151,
        TMExtendPMBEnable = 152,
        TMExtendPMCEnable = 153,
        TMExtendPMDEnable = 154,


        /// <summary>
        /// The close-enable members follow at 155 to 161 instead of beside their open-enable
        /// counterparts (127, 141, 142 and 147 to 150), so an open/close pair is not a fixed offset
        /// apart.
        /// </summary>
        VCESlitDoorCloseEnable = 155,
        VCEASlitDoorCloseEnable = 156,
        VCEBSlitDoorCloseEnable = 157,
        PMASlitDoorCloseEnable = 158,
        PMBSlitDoorCloseEnable = 159,
        PMCSlitDoorCloseEnable = 160,
        PMDSlitDoorCloseEnable = 161,

        TMValveN2 = 162,
        TMSoftPumpValve = 163,
        TMFastPumpValve = 164,
        TMPurgeValve = 165,
        TMVentValve = 166,
        TMSoftVentValve = 167,
        TMFastVentValve = 168,

        LLASoftPumpValve = 169,
        LLAFastPumpValve = 170,
        LLAPurgeValve = 171,
        LLAVentValve = 172,

        LLBSoftPumpValve = 173,
        LLBFastPumpValve = 174,
        LLBPurgeValve = 175,
        LLBVentValve = 176,

        ValveWaterRelay = 177,
        TMPowerOn = 178,
        TMInSafty = 179,
        WaferLeakSensor = 180,
        EFEMSideDoorClosed = 181,
        TMPCWFlowSwitch = 182,
        LLAPCWFlowSwitch = 183,
        LLBPCWFlowSwitch = 184,
        TMLidClosed = 185,
        CDAPressureSwitch = 186,
        VaccumPressureSwitch = 187,
        N2PressureSwitch = 188,
        TMPressureCtrl = 189,

        /// <summary>
        /// TMRobotNotExtendPMA through EfemRobotNotExtendLLB take 190 to 197; the upper-case
        /// members of the same words further down are separate members with their own implicit
        /// numbers.
        /// </summary>
        TMRobotNotExtendPMA = 190,
        TMRobotNotExtendPMB = 191,
        TMRobotNotExtendPMC = 192,
        TMRobotNotExtendPMD = 193,
        TMRobotNotExtendLLA = 194,
        TMRobotNotExtendLLB = 195,
        EfemRobotNotExtendLLA = 196,
        EfemRobotNotExtendLLB = 197,

        TMVacSwitch = 198,
        LLAVacSwitch = 199,
        LLBVacSwitch = 200,
        TMATMSwitch = 201,
        LLAATMSwitch = 202,
        LLBATMSwitch = 203,

        LLAWaferSizeCheckSwitch = 204,
        LLBWaferSizeCheckSwitch = 205,

        PMAWaferSizeCheckSwitch = 206,
        PMBWaferSizeCheckSwitch = 207,
        PMCWaferSizeCheckSwitch = 208,
        PMDWaferSizeCheckSwitch = 209,

        LLASoftVentValve = 210,
        LLAFastVentValve = 211,
        LLBSoftVentValve = 212,
        LLBFastVentValve = 213,

        TMVacAtmMode = 214,
        LinerDoor = 215,

        TMVentExhaustValve = 216,
        LLAVentExhaustValve = 217,
        LLBVentExhaustValve = 218,
        /// <summary>
        /// Implicit numbering begins here: ALID is 219 and each following member is one more, so
        /// inserting or reordering a member in this tail changes the value of every member after
        /// it.
        /// </summary>
        ALID,
        CDA_PRESSURE_SWITCH,
        DO_FAST_PUMPING_VALVE,
        DO_GUAGE_VALVE,
        DO_LED_TOP_LID_OPEN_OR_CLOSE,
        DO_MAIN_GAS_VALVE,
        DO_MFC1_VALVE,
        DO_MFC2_VALVE,
        DO_MFC3_VALVE,
        DO_MFC4_VALVE,
        DO_MFC5_VALVE,
        DO_MFC6_VALVE,
        DO_MFC7_VALVE,
        DO_MFC8_VALVE,
        DO_N2_PURGE1_VALVE,
        DO_N2_PURGE2_VALVE,
        DO_N2_VALVE,
        DO_O2_VALVE,
        DO_PENNING_GUAGE_VALVE,
        DO_PM_SLIT_DOOR_OPEN_OR_CLOSE,
        DO_PURGE_VALVE,
        DO_PV11_VALVE,
        DO_PV12_VALVE,
        DO_PV21_VALVE,
        DO_PV22_VALVE,
        DO_PV31_VALVE,
        DO_PV32_VALVE,
        DO_PV41_VALVE,
        DO_PV42_VALVE,
        DO_PVN21_VALVE,
        DO_PVN22_VALVE,
        DO_SOFT_PUMPING_VALVE,
        DO_TMP_SRF_PUMPING_VALVE,
        DO_TMP_SRF_PURGE_VALVE,
        EFEMROBOTNOTEXTENDLLA,
        EFEMROBOTNOTEXTENDLLB,
        EPD,
        GENERATOR,
        LLAESLITDOOR,
        LLAFASTPUMP,
        LLAFASTVENT,
        LLALID,
        LLAN2PURGE,
        LLAN2VENT,
        LLASOFTPUMP,
        LLASOFTVENT,
        LLATSLITDOOR,
        LLAVENTEXHAUST,
        LLA_ATM_SENS,
        LLA_PCW_FLOW_SWITCH,
        LLA_VAC_SENS,
        LLBESLITDOOR,
        LLBFASTPUMP,
        LLBFASTVENT,
        LLBLID,
        LLBN2PURGE,
        LLBN2VENT,
        LLBSOFTPUMP,
        LLBSOFTVENT,
        LLBTSLITDOOR,
        LLBVENTEXHAUST,
        LLB_ATM_SENS,
        LLB_PCW_FLOW_SWITCH,
        LLB_VAC_SENS,
        MATCH,
        N2_PRESSURE_SWITCH,
        PM_ESCHV,
        PM_Generator,
        PM_Generator_BIAS,
        PM_Pump,
        PRESSURECTRL,
        PressureController,
        SIDE_DOOR_WELD_CLOSED,
        TMFASTPUMP,
        TMN2PURGE,
        TMN2VALVE,
        TMN2VENT,
        TMROBOTNOTEXTENDLLA,
        TMROBOTNOTEXTENDLLB,
        /// <summary>
        /// TMROBOTNOTEXTENDPMA is a different member from TMRobotNotExtendPMA (190); its value
        /// comes from its place in the tail, which makes it 298.
        /// </summary>
        TMROBOTNOTEXTENDPMA,
        TMROBOTNOTEXTENDPMB,
        TMROBOTNOTEXTENDPMC,
        TMROBOTNOTEXTENDPMD,
        TMSOFTPUMP,
        TMVENTEXHAUST,
        TM_ATMVAC_MODE,
        TM_ATM_SENS,
        TM_IN_SAFETY,
        TM_MODULE_WELD_CLOSED,
        TM_PCW_FLOW_SWITCH,
        TM_POWER_ON,
        TM_VAC_SENS,
        VACUUM_PRESSURE_SWITCH,
        WAFERRELAY,
        WAFER_LEAK_SENSOR,
        ACDriver,
        Dry_Pump,
        ESC5_HV,
        PENDULUM_VALVE,
        PLASMA,
        PUMP,
        RF,
        RFGENERATOR,
        TMP,
        TURBOPUMP,
        PMTVP
    }

    /// <summary>
    /// Fully explicit from 0 to 127 with no gaps and no implicit tail; it uses many VenusDevice
    /// names but has eight MFC valves instead of twelve and no VCE or PM slit-door members.
    /// </summary>
    public enum Kepler2300Device {
        ValveMfc1 = 0,
        ValveMfc2 = 1,
        ValveMfc3 = 2,
        ValveMfc4 = 3,
        ValveMfc5 = 4,
        ValveMfc6 = 5,
        ValveMfc7 = 6,
        ValveMfc8 = 7,

        ValvePVN21 = 8,
        ValvePVN22 = 9,
        ValvePV11 = 10,
        ValvePV12 = 11,
        ValvePV21 = 12,
        ValvePV22 = 13,
        ValvePV31 = 14,
        ValvePV32 = 15,
        ValvePV41 = 16,
        ValvePV42 = 17,
        ValveN2 = 18,
        /// <summary>
        /// ValvePVHe1 through ValveLoadlockPumping (19 to 29) have the same numbers as PVHe1
        /// through LoadlockPumping in ValveType; the valve names before them do not, for example
        /// ValveN2 is 18 here and N2 is 10 there.
        /// </summary>
        ValvePVHe1 = 19,
        ValvePVHe2 = 20,

        ValveGasFinal = 21,

        ValveSoftPump = 22,
        ValveFastPump = 23,
        ValveCHBPurge = 24,

        ValveTurboPumpPumping = 25,
        ValveTurboPumpPurge = 26,
        ValveGuage = 27,

        ValveLoadlockVent = 28,
        ValveLoadlockPumping = 29,

        MfcGas1 = 30,
        MfcGas2 = 31,
        MfcGas3 = 32,
        MfcGas4 = 33,
        MfcGas5 = 34,

        GasStick1 = 35,
        GasStick2 = 36,
        GasStick3 = 37,

        TemperatureControl = 38,
        ChamberLid = 39,
        ATM_SW = 40,
        VAC_SW = 41,
        WaterFlow_SW = 42,
        N2_Pressure = 43,

        ProcessGauge = 44,
        PressureGauge = 45,
        ForelineGauge = 46,

        MainPump = 47,
        Chiller = 48,

        Rf = 49,
        BiasRf = 50,

        Match = 51,
        BiasMatch = 52,

        PressureControl = 53,
        ThrottleValve = 54,
        HeaterChamber = 55,
        ForelineHeater = 56,

        Heartbeat = 57,
        ResetPlcSignal = 58,
        LiftPin = 59,
        SlitDoor = 60,
        SmallPin = 61,
        MediumPin = 62,
        LoadLockArm = 63,

        StatisticsRfOnTime = 64,
        StatisticsPumpOnTime = 65,
        PlcDateTime = 66,

        Lid = 67,
        LidLoadlock = 68,
        LidLocker = 69,
        ESCHV = 70,
        PendulumValve = 71,

        TurboPump = 72,
        EndPoint = 73,

        TMLid = 74,
        LLALid = 75,
        LLBLid = 76,
        LLATSlitDoor = 77,
        LLBTSlitDoor = 78,
        LLAESlitDoor = 79,
        LLBESlitDoor = 80,

        TMValveN2 = 81,
        TMSoftPumpValve = 82,
        TMFastPumpValve = 83,
        TMPurgeValve = 84,
        TMSoftVentValve = 85,
        TMFastVentValve = 86,

        LLASoftPumpValve = 87,
        LLAFastPumpValve = 88,
        LLAPurgeValve = 89,
        LLAVentValve = 90,

        LLBSoftPumpValve = 91,
        LLBFastPumpValve = 92,
        LLBPurgeValve = 93,
        LLBVentValve = 94,

        ValveWaterRelay = 95,
        TMPowerOn = 96,
        TMInSafty = 97,
        WaferLeakSensor = 98,
        EFEMSideDoorClosed = 99,
        TMPCWFlowSwitch = 100,
        LLAPCWFlowSwitch = 101,
        LLBPCWFlowSwitch = 102,
        TMLidClosed = 103,
        CDAPressureSwitch = 104,
        VaccumPressureSwitch = 105,
        N2PressureSwitch = 106,
        TMPressureCtrl = 107,

        TMRobotNotExtendPMA = 108,
        TMRobotNotExtendPMB = 109,
        TMRobotNotExtendPMC = 110,
        TMRobotNotExtendPMD = 111,
        TMRobotNotExtendLLA = 112,
        TMRobotNotExtendLLB = 113,
        EfemRobotNotExtendLLA = 114,
        EfemRobotNotExtendLLB = 115,

        TMVacSwitch = 116,
        LLAVacSwitch = 117,
        LLBVacSwitch = 118,
        TMATMSwitch = 119,
        LLAATMSwitch = 120,
        LLBATMSwitch = 121,

        LLAWaferSizeCheckSwitch = 122,
        LLBWaferSizeCheckSwitch = 123,

        PMAWaferSizeCheckSwitch = 124,
        PMBWaferSizeCheckSwitch = 125,
        PMCWaferSizeCheckSwitch = 126,
        PMDWaferSizeCheckSwitch = 127,
    }

    /// <summary>
    /// Only Time is fixed at 0; the rest count up to WaferLamp at 8, so a member inserted before
    /// WaferLamp renumbers the members after it.
    /// </summary>
    public enum StepType {
        Time = 0,
        Stable,
        EndPoint,
        OverEtch, // Time and ep
        Sync,
        Async,
        /// <summary>
        /// EPD (6) is a separate member from EndPoint (2), and EPDOvertime (7) is separate from
        /// OverEtch (3).
        /// </summary>
        EPD,
        EPDOvertime,
        WaferLamp
    }

    /// <summary>
    /// Explicit values 0 to 88, then implicit from FastPumpVlv_1 at 89 to SlowPump at 202.
    /// Different spellings are separate members with their own numbers: Guage is 27, GaugeValve 82
    /// and GuageValve 107.
    /// </summary>
    public enum ValveType : int {
        PVN21 = 0,
        PVN22 = 1,
        PV11 = 2,
        PV12 = 3,
        PV21 = 4,
        PV22 = 5,
        PV31 = 6,
        PV32 = 7,
        PV41 = 8,
        PV42 = 9,
        N2 = 10,
        Mfc1 = 11,
        Mfc2 = 12,
        Mfc3 = 13,
        Mfc4 = 14,
        Mfc5 = 15,
        Mfc6 = 16,
        Mfc7 = 17,
        Mfc8 = 18,
        PVHe1 = 19,
        PVHe2 = 20,

        GasFinal = 21,

        SoftPump = 22,
        FastPump = 23,
        CHBPurge = 24,

        TurboPumpPumping = 25,
        TurboPumpPurge = 26,
        Guage = 27,
        LoadlockVent = 28,
        LoadlockPumping = 29,

        /// <summary>
        /// Values from 30 on continue after LoadlockPumping, so PVHe3 (30) is not next to PVHe1 and
        /// PVHe2 (19 and 20).
        /// </summary>
        PVHe3 = 30,
        HeISO = 31,

        MainPurge = 32,
        SecondPurge = 33,

        PV51 = 34,
        PV52 = 35,
        PV61 = 36,
        PV62 = 37,
        PV71 = 38,
        PV72 = 39,
        PV81 = 40,
        PV82 = 41,
        PV91 = 42,
        PV92 = 43,
        PVA1 = 44,
        PVA2 = 45,
        PVB1 = 46,
        PVB2 = 47,
        PVC1 = 48,
        PVC2 = 49,

        Mfc9 = 50,
        Mfc10 = 51,
        Mfc11 = 52,
        Mfc12 = 53,

        Purge = 54,
        PV14 = 55,
        O2 = 56,

        N2Purge1 = 57,
        N2Purge2 = 58,

        PenningGauge = 59,
        PVHe4 = 60,
        HeISOOut = 61,
        /// <summary>
        /// FinalGas is 62 and GasFinal is 21; both exist as distinct members.
        /// </summary>
        FinalGas = 62,
        TMPSRFPumping = 63,
        TMPSRFPurge = 64,
        PressureGuage = 65,
        /// <summary>
        /// MFC1 to MFC8 (66 to 73) are distinct from Mfc1 to Mfc8 (11 to 18); a case-sensitive name
        /// lookup such as the default Enum.Parse tells them apart.
        /// </summary>
        MFC1 = 66,
        MFC2 = 67,
        MFC3 = 68,
        MFC4 = 69,
        MFC5 = 70,
        MFC6 = 71,
        MFC7 = 72,
        MFC8 = 73,
        PenningGuage = 74,
        PurgeValve = 75,
        GasValve = 76,
        TurboPumpingValve = 77,
        N2Valve = 78,
        SoftPumpingValve = 79,
        HardPumpingValve = 80,
        TurboPurgeValve = 81,
        GaugeValve = 82,
        O2Valve = 83,
        N2Purge1Valve = 84,
        N2Purge2Valve = 85,
        PenningGuageValve = 86,
        Valve1 = 87,
        Valve2 = 88,
        /// <summary>
        /// Implicit numbering starts here at 89; inserting a member anywhere below shifts all later
        /// values.
        /// </summary>
        FastPumpVlv_1,
        FullGas1,
        FullGas2,
        FullGas3,
        FullGas4,
        Gas1,
        /// <summary>
        /// Gas1 is 94, Gas10 is 95 and Gas2 is 98: values follow the listed order, which here sorts
        /// the names as text, not by their numeric suffix.
        /// </summary>
        Gas10,
        Gas11,
        Gas12,
        Gas2,
        Gas3,
        Gas4,
        Gas5,
        Gas6,
        Gas7,
        Gas8,
        Gas9,
        GasIsolationValve,
        GuageValve,
        GvTurboN2Purge,
        High_PhotoGas1,
        High_PhotoGas2,
        High_PhotoGas3,
        High_PhotoGas4,
        High_PhotoGas5,
        High_PhotoGas6,
        High_PhotoGas7,
        High_PhotoGas8,
        LlVlv1to3,
        LlVlv2,
        MainChamberValve,
        N2GuageBack,
        PT1,
        PV26,
        PVSN,
        PVSN_1,
        PV_MFC10,
        PV_MFC10_1,
        PV_MFC11,
        PV_MFC11_1,
        PV_MFC12,
        PV_MFC12_1,
        PV_MFC1_1,
        PV_MFC2_1,
        PV_MFC3_1,
        PV_MFC5,
        PV_MFC5_1,
        PV_MFC6,
        PV_MFC6_1,
        PV_MFC7,
        PV_MFC7_1,
        PV_MFC8,
        PV_MFC8_1,
        PV_MFC9,
        PV_MFC9_1,
        PV_MFC_Bypass,
        PV_MFC_DebubblePV1,
        PV_MFC_DebubblePV10,
        PV_MFC_DebubblePV11,
        PV_MFC_DebubblePV12,
        PV_MFC_DebubblePV2,
        PV_MFC_DebubblePV3,
        PV_MFC_DebubblePV4,
        PV_MFC_DebubblePV5,
        PV_MFC_DebubblePV6,
        PV_MFC_DebubblePV7,
        PV_MFC_DebubblePV8,
        PV_MFC_DebubblePV9,
        PV_MFC_PV1,
        PcHe2Ex,
        PcV1,
        PcV2,
        PdV1,
        PdV2,
        ProcessGas,
        ServiceVacuumValve,
        ShutOffVlv_1,
        SlitValve,
        SoftPumpVlv_1,
        VALVE_ATMRBTRFILLCLOSE,
        VALVE_ATMRBTRFILLOPEN,
        VALVE_PRESSUREVALVECLOSE,
        VALVE_PROCESSVALVECLOSE,
        VALVE_PUMP1_CLOSE,
        VALVE_PUMP2_CLOSE,
        VALVE_VENT,
        VALVE_VENTOVERPRESSURE,
        Valve0,
        Valve10,
        Valve21,
        Valve22,
        Valve23,
        Valve25,
        Valve26,
        Valve27,
        Valve34,
        Valve36,
        Valve38,
        Valve4,
        Valve40,
        Valve42,
        Valve44,
        Valve46,
        Valve48,
        Valve6,
        Valve8,
        VentVlv_1,
        VentVlv_2,
        VentVlv_4,
        APC,
        KPLifter,
        KPLinerLifter,
        Pump,
        SlowPump
    }

    /// <summary>
    /// UnKnow holds 0, so each named position is one higher than the same name in Suspect: Origin
    /// is 1 here and 0 there, and Position5 is 6 here and 5 there. A plain integer cast between the
    /// two enums therefore lands one position off. UnDefined follows at 7.
    /// </summary>
    public enum HighTemperatureHeaterPosition {
        UnKnow = 0,
        Origin = 1,
        Position1 = 2,
        Position2 = 3,
        Position3 = 4,
        Position4 = 5,
        Position5 = 6,
        UnDefined,
    }

    /// <summary>
    /// Auto is fixed at 0 and is therefore the default; Manual, ControlMode and StorageMode follow
    /// as 1 to 3.
    /// </summary>
    public enum MatchWorkMode {
        Auto = 0,
        Manual,
        ControlMode,
        StorageMode
    }

    /// <summary>
    /// Unknown is first, so an unset value reads as Unknown (0) and Init is 1; Prepare_For_TM,
    /// Prepare_For_EFEM, Ready_For_TM and Ready_For_EFEM are four separate values.
    /// </summary>
    public enum LLState {
        Unknown,
        Init,
        Initializing,
        Idle,
        Error,
        Pumping,
        Venting,
        Purging,
        Cooling,
        LeakCheck,
        Prepare_For_TM,
        Prepare_For_EFEM,
        Ready_For_TM,
        Ready_For_EFEM,
        WaitCooling,
        AutoCooling,
    }

    /// <summary>
    /// Unknown is 0 as in LLState. Swaping (12) and Swapping (20) are two distinct members, as are
    /// Picking, Placing and their PM-prefixed forms, so a check for one does not match the other.
    /// </summary>
    public enum TMState {
        Unknown,
        Init,
        Initializing,
        InitializingRB,
        Idle,
        Error,
        Pumping,
        Venting,
        Purging,
        Leakcheck,
        Picking,
        Placing,
        Swaping,
        PMPicking,
        PMPlacing,
        PMSwaping,
        Aligning,
        Mapping,
        Extending,
        Retracting,
        Swapping,
        Gotoing,
        ControllingPressure,
        SetSpeeding,
        QuerySpeeding,
        SaveSpeeding
    }

    /// <summary>
    /// Unlike LLState and TMState, Unknown is last here (23) and Init is 0, so the default value is
    /// Init.
    /// </summary>
    public enum VceSTATE {
        Init,
        Idle,
        Error,
        ClearError,
        Homing,
        DoorOpenning,
        DoorClosing,
        Loading,
        UnLoading,
        Mapping,
        ReadingMap,
        Goting,
        GotingLP,
        CheckStatus,
        Resetting,
        LoadingWithSMIF,
        UnLoadingWithSMIF,
        LoadPreparing,
        SafeLoading,
        SafeUnloading,
        Pumping,
        Venting,
        LeakChecking,
        Unknown
    }

    /// <summary>
    /// Init is 0 and the default. Many steps appear in both a short and a progressive form as
    /// separate members, for example LeakCheck and LeakChecking, FinishPick and FinishingPick,
    /// Process and Processing, each with its own number.
    /// </summary>
    public enum PMState {
        Init,
        Idle,
        Homing,
        GasFlowing,
        RfPowering,
        Heating,
        LaunchingPump,
        LaunchingTurboPump,
        Pumping,
        Venting,
        Purging,
        GasLinePurge,
        PumpingLoadLock,
        VentingLoadLock,
        PurgingLoadLock,
        LoadLockLeakCheck,
        MoveLift,
        Purge,
        LLPlacing,
        LLPicking,
        Transfer,
        Error,
        PrepareTransfer,
        PostTransfer,
        TransferHandoff,
        LeakCheck,
        GasBoxLeakCheck,
        LiftpinMoving,
        LiftpinWaiting,
        GuidePinMoving,
        Clean,
        LoadProcessRecipe,
        PreProcess,
        Processing,
        PostProcess,
        OpeningLid,
        ClosingLid,
        MFCVerification,
        AllMFCVerification,
        PreparePick,
        PreparePlace,
        ReadyForPick,
        ReadyForPlace,
        DropDownWafer,
        LiftUpWafer,
        DropDownReady,
        LiftUpReady,
        FinishPick,
        FinishPlace,
        PartialPressureTesting,
        VATPerformanceTesting,
        /// <summary>
        /// Values follow list position from Init at 0, so DroppingDownWafer is 51 while
        /// DropDownWafer is 43, and VATPerformanceFinishing, the last, is 65.
        /// </summary>
        DroppingDownWafer,
        FinishingPick,
        FinishingPlace,
        GasLeakChecking,
        GasVerifying,
        GaslinePurging,
        LeakChecking,
        LiftingUpWafer,
        PartialPressureChecking,
        PickReady,
        PlaceReady,
        PreparingPick,
        PreparingPlace,
        Process,
        VATPerformanceFinishing
    }
}
