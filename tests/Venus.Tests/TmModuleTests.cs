/*
 * Runs the transfer module, both load locks and the process modules through their operations
 * against a booted RT, with the test playing every outside party. Robot replies go in through the
 * robot's device link and sensor readings through PLC variables, while the test watches written
 * robot commands, PLC outputs, FSM states and wafer tracking. Each test sends an operation, waits
 * with Until for the next output or command, then supplies the matching input or reply, so steps
 * must follow the order the routine expects. Wafer tracking, PLC points and module states are
 * shared by all tests, which is why helpers check a module's state before homing it and tests
 * clear the slots they use.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using Venus_RT.Modules;
using Venus_RT.Modules.Schedulers;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The transfer module and the load locks (TMEntity, LLEntity and their MF routines, built by
    /// RouteManager), driven through their operations; the TM robot's replies are given to its
    /// socket link, the chamber inputs to the PLC.
    /// </summary>
    public class TmModuleTests
    {
        /// <summary>
        /// Looked up on every access from the TM.IPAddress setting, so ClearWritten,
        /// WrittenMessages and Reply in one test all go to whatever link DeviceLink.Get returns for
        /// that address.
        /// </summary>
        private static DeviceLink Robot => DeviceLink.Get(SC.GetStringValue("TM.IPAddress"));
        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;
        private static WaferManager Wafers => Singleton<WaferManager>.Instance;

        /// <summary>
        /// xUnit creates a new instance for each test, so RtBoot.Start runs before every test; the
        /// helpers below look at the current state first, so a test works whether or not an earlier
        /// one left the modules ready.
        /// </summary>
        public TmModuleTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void HomeHomesTheRobotClosesTheDoorsAndWaitsForTheTmPump()
        {
            // The pump status starts off, so the home routine holds at its pump check until the
            // status is turned on further down.
            Pump("COM51", false);
            // Every TM slit door reads closed and the lid reads closed, which is the sensor state
            // the home is given before it starts.
            Doors();
            Input("TM.DI_ALID_Closed", true);
            // Cleared first so that Answer only matches commands written after this point, not
            // leftovers from earlier tests.
            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.Home"));
            Answer("HOME ALL", "_RDY");
            // The doors are commanded closed after the robot has replied; the test only checks the
            // PMA close output as the sign of this.
            Until(() => Equals(Plc.GetVariable("TM.DO_PMASlitDoor_Close"), true), "PM doors closed");
            // Step 3 of the home routine is where it waits on the TM pump; reaching it with the
            // pump still reported off shows that the pump is checked.
            Until(() => Equals(DATA.Poll("TM.Home.StepNo"), 3), "pump check");
            Pump("COM51", true);
            Until(() => Tm("Idle"), "TM idle");
        }

        [Fact]
        public void PickAndPlaceAtALoadLockPrepareItOpenItsDoorAndMoveTheWafer()
        {
            // The TM must be idle before a pick can start; Homed only runs a home when it is not.
            Homed();
            LoadLockAtVacuum("LLA", "COM52");
            // Both LLA slots and TM blade slot 0 are cleared so the wafer created at LLA slot 0 is
            // the only one involved.
            Clear(ModuleName.LLA, 0, 2);
            Clear(ModuleName.TM, 0, 1);
            Assert.True(OP.DoOperation("CreateWafer", "LLA", 0));

            Robot.ClearWritten();
            // The pick runs in this order: the LLA TM-side door output opens, the opened sensor is
            // given, PICK is sent and answered, the door closes, and the arm turns back.
            Assert.True(OP.DoOperation("TM.Pick", Moves(ModuleName.LLA, 0, ModuleName.TMRobot, 0, Hand.Blade1)));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Open"), true), "LLA TM door opened");
            // The routine waits for the opened sensor before it sends PICK, so leaving this out
            // would stop the pick at the door.
            Door("LLATSLITDOOR", true);
            Answer("PICK 1 SLOT 1 ARM A", "_RDY");
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Close"), true), "LLA TM door closed");
            Door("LLATSLITDOOR", false);
            // No pre-rotation set: the arm turns to the station it picked from.
            Answer("GOTO N 1 R RE Z DOWN SLOT 1 ARM A", "_RDY");
            // Tracking moves the wafer from LLA slot 0 to TM slot 0 only after the robot's last
            // reply; checking all three together waits for that point.
            Until(() => Tm("Idle") && Wafers.CheckHasWafer(ModuleName.TM, 0) && Wafers.CheckNoWafer(ModuleName.LLA, 0), "wafer picked");

            // Into the load lock's second slot (LLA.SlotNumber is 2).
            Assert.True(OP.DoOperation("TM.Place", Moves(ModuleName.TMRobot, 0, ModuleName.LLA, 1, Hand.Blade1)));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Open"), true), "LLA TM door opened");
            Door("LLATSLITDOOR", true);
            Answer("PLACE 1 SLOT 2 ARM A", "_RDY");
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Close"), true), "LLA TM door closed");
            Door("LLATSLITDOOR", false);
            Until(() => Tm("Idle") && Wafers.CheckNoWafer(ModuleName.TM, 0) && Wafers.CheckHasWafer(ModuleName.LLA, 1), "wafer placed");
            // The load lock has its own FSM taking part in the exchange; the test waits for it to
            // return to Idle before using LLA again.
            Until(() => (string)DATA.Poll("LLA.FsmState") == "Idle", "LLA idle after the exchange");
            // Removes the placed wafer from LLA slot 1 and clears slot 0, so the failure case
            // below starts with the wafer on the arm only.
            Clear(ModuleName.LLA, 0, 2);

            // A place that the robot fails leaves the wafer tracked both on the arm and in the slot.
            Assert.True(OP.DoOperation("CreateWafer", "TM", 0));
            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.Place", Moves(ModuleName.TMRobot, 0, ModuleName.LLA, 1, Hand.Blade1)));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Open"), true), "LLA TM door opened");
            Door("LLATSLITDOOR", true);
            // The robot answers the PLACE with an error reply instead of _RDY, so the routine
            // never reaches a normal end.
            Answer("PLACE 1 SLOT 2 ARM A", "_ERR 840");
            Until(() => Wafers.CheckHasWafer(ModuleName.TM, 0) && Wafers.CheckHasWafer(ModuleName.LLA, 1), "wafer on the arm and in the slot");
            // The door sensor is set back to closed so the load lock does not read as open in the
            // cases that follow.
            Door("LLATSLITDOOR", false);
            Clear(ModuleName.LLA, 0, 2);

            // A turn ahead of the place (pre-rotation to PMA) that the robot fails leaves the wafer on the arm alone.
            var preRotation = Torrozo.Core.RT.Device.DEVICE.GetDevice<Venus_RT.Devices.JetTM>("TM").PreRotateModules;
            preRotation[ModuleName.LLA] = ModuleName.PMA;
            // The finally removes the mapping and clears the arm even when an assertion fails, so
            // later tests get the plain turn behaviour and an empty blade.
            try
            {
                // The failed place above can leave the TM in error; Homed runs a new home in that
                // case because the TM is not Idle.
                Homed();
                LoadLockAtVacuum("LLA", "COM52");
                Robot.ClearWritten();
                Assert.True(OP.DoOperation("TM.Place", Moves(ModuleName.TMRobot, 0, ModuleName.LLA, 1, Hand.Blade1)));
                // The turn comes before the door opens, so failing it ends the place before any
                // door or PLACE step.
                Answer("GOTO N 3 R RE Z DOWN SLOT 1 ARM A", "_ERR 840");
                Until(() => Tm("Error"), "TM in error after the failed turn");
                // The wafer from the earlier case is still on blade slot 0 and the target slot
                // stays empty, because no place was done.
                Assert.True(Wafers.CheckHasWafer(ModuleName.TM, 0));
                Assert.True(Wafers.CheckNoWafer(ModuleName.LLA, 1));
            }
            finally
            {
                preRotation.Remove(ModuleName.LLA);
                Clear(ModuleName.TM, 0, 1);
            }
        }

        [Fact]
        public void HomeWithNoRobotReplyFailsWithinTheTmRobotHomeTimeout()
        {
            Homed();
            // The setting as shipped and as the routine reads it, under the TM robot's name.
            using (new Setting("TMRobot.HomeTimeout", 1))
            using (var alarms = new Alarms())
            {
                Robot.ClearWritten();
                Assert.True(OP.DoOperation("TM.Home"));
                // The test confirms HOME ALL was written and then gives no reply, so only the
                // timeout can end the home.
                Until(() => Robot.WrittenMessages.Contains("HOME ALL\r\n"), "HOME ALL written");
                Until(() => Tm("Error"), "TM in error (the timeout is 1 s)");
                // The alarm's source is TMRobot and its text contains kRobot.
                alarms.Expect("TMRobot", "kRobot");
            }
            // The late reply is given after the alarm listener is gone; the TM stays in error, so
            // the next test's Homed runs a new home.
            Robot.Reply("_RDY\r\n");
        }

        [Fact]
        public void RobotHomeHomesOnlyTheRobot()
        {
            Homed();
            // The TM pump reports off, which would hold TM.Home at its pump check; RobotHome still
            // reaches Idle, which shows that it homes only the robot.
            Pump("COM51", false);
            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.RobotHome", "TMRobot"));
            Answer("HOME ALL", "_RDY");
            Until(() => Tm("Idle"), "TM idle without its pump");
            // The pump status is set back to on so later homes get past the pump check.
            Pump("COM51", true);
        }

        [Fact]
        public void OperatorControlsDriveThePumpsPressureFlowAndDoors()
        {
            // COM51 is the TM pump's link and COM53 the LLB pump's; the checks look for the exact
            // on and off command text written to each.
            var tmPump = DeviceLink.Get("COM51");
            tmPump.ClearWritten();
            Assert.True(OP.DoOperation("TM.ControlPump", false));
            Until(() => tmPump.WrittenText.Contains("@00CON_FDP_OFF\r"), "TM pump off");
            var llbPump = DeviceLink.Get("COM53");
            llbPump.ClearWritten();
            Assert.True(OP.DoOperation("LLB.ControlPump", true));
            Until(() => llbPump.WrittenText.Contains("@00CON_FDP_ON\r"), "LLB pump on");
            // For LLA only the operation's acceptance is checked; nothing written to its pump link
            // is examined.
            Assert.True(OP.DoOperation("LLA.ControlPump", false));

            Assert.True(OP.DoOperation("TM.SetChamberPressure", 85));
            // The PLC holds the setpoint as a boxed value, so it is converted to double before it
            // is compared with 85.
            Until(() => Convert.ToDouble(Plc.GetVariable("TM.AO_TM_Pressure_SetPoint")) == 85, "TM pressure setpoint");
            Assert.True(OP.DoOperation("TM.SetChamberFlow", 40));
            // The flow is read back from the TM_MFC1 device's SetPoint and accepted within 0.1 of
            // 40.
            Until(() => Math.Abs(Torrozo.Core.RT.Device.DEVICE.GetDevice<Venus_RT.Devices.IODevices.IoMfc>("TM.TM_MFC1").SetPoint - 40) < 0.1, "TM flow setpoint");

            // Both the LLB and the TM read vacuum with equal pressures of 50 before the LLB
            // TM-side door is driven.
            Input("TM.DI_LLB_VAC_SENS", true);
            Input("TM.DI_TM_VAC_SENS", true);
            Input("TM.AI_LLBPressure_Gauge", 50f);
            Input("TM.AI_TMPressure_Gauge", 50f);
            Assert.True(OP.DoOperation("TM.SetMFSlitDoor", "LLB", true));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBTSLITDOOR_Open"), true), "LLB TM door opened");
            Assert.True(OP.DoOperation("TM.SetMFSlitDoor", "LLB", false));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBTSLITDOOR_Close"), true), "LLB TM door closed");
            // The LLB is switched to read atmosphere instead of vacuum before its EFEM-side door
            // is driven.
            Input("TM.DI_LLB_VAC_SENS", false);
            Input("TM.DI_LLB_ATM_SENS", true);
            Assert.True(OP.DoOperation("TM.SetEFEMSlitDoor", "LLB", true));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBESLITDOOR_Open"), true), "LLB EFEM door opened");
            Assert.True(OP.DoOperation("TM.SetEFEMSlitDoor", "LLB", false));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBESLITDOOR_Close"), true), "LLB EFEM door closed");
            // Cleared again so the LLB does not read atmosphere in later tests.
            Input("TM.DI_LLB_ATM_SENS", false);
        }

        [Fact]
        public void TmVentsToAtmosphereAndPumpsBackToBase()
        {
            Homed();
            // The TM starts at low pressure with the atmosphere sensor off, so the vent begins
            // from vacuum.
            Input("TM.AI_TMPressure_Gauge", 50f);
            Input("TM.DI_TM_ATM_SENS", false);
            // Over-vent time and exhaust valve off delay are set to 100 for this test, so the end
            // of the vent completes within the 5000 ms waits.
            using var overVent = new Setting("TM.OverVentTime", 100);
            using var exhaustDelay = new Setting("TM.ExhaustValveOffDelayTime", 100);
            Assert.True(OP.DoOperation("TM.Vent"));
            // The vent opens the N2 purge first; raising the gauge reading to 20000 is enough for
            // the routine to open the vent and exhaust valves as well.
            Until(() => Equals(Plc.GetVariable("TM.DO_TMN2PURGE"), true), "soft vent");
            Input("TM.AI_TMPressure_Gauge", 20000f);
            Until(() => Equals(Plc.GetVariable("TM.DO_TMN2VENT"), true) && Equals(Plc.GetVariable("TM.DO_TMVENTEXHAUST"), true), "fast vent");
            // A reading of 760000 together with the atmosphere sensor on ends the vent.
            Input("TM.AI_TMPressure_Gauge", 760000f);
            Input("TM.DI_TM_ATM_SENS", true);
            Until(() => Tm("Idle"), "TM vented", 5000);
            // After the exhaust off delay both the vent and the exhaust outputs must read false.
            Until(() => Off("TM.DO_TMN2VENT") && Off("TM.DO_TMVENTEXHAUST"), "vent and exhaust closed");

            // The pump running and the foreline at 10 are given before the pump-down starts.
            Pump("COM51", true);
            Input("TM.AI_MFForeline_Gauge", 10f);
            Assert.True(OP.DoOperation("TM.Pump"));
            // The soft pump opens first; a gauge reading of 1000 is enough for the routine to open
            // the fast pump.
            Until(() => Equals(Plc.GetVariable("TM.DO_TMSOFTPUMP"), true), "soft pump");
            Input("TM.AI_TMPressure_Gauge", 1000f);
            Until(() => Equals(Plc.GetVariable("TM.DO_TMFASTPUMP"), true), "fast pump");
            // 50 on the gauge with the atmosphere sensor off ends the pump-down.
            Input("TM.AI_TMPressure_Gauge", 50f);
            Input("TM.DI_TM_ATM_SENS", false);
            Until(() => Tm("Idle"), "TM pumped");
            Until(() => Off("TM.DO_TMFASTPUMP"), "fast pump closed");
        }

        [Fact]
        public void LoadLockVentsCoolsAndPumpsBack()
        {
            // LLB starts idle at vacuum, then both its sensors are turned off so the vent starts
            // from neither vacuum nor atmosphere.
            LoadLockAtVacuum("LLB", "COM53");
            Input("TM.DI_LLB_VAC_SENS", false);
            Input("TM.DI_LLB_ATM_SENS", false);
            using var overVent = new Setting("LLB.OverVentTime", 100);
            using var exhaustDelay = new Setting("LLB.ExhaustValveOffDelayTime", 100);
            Assert.True(OP.DoOperation("LLB.Vent"));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBN2PURGE"), true), "LLB soft vent");
            Input("TM.AI_LLBPressure_Gauge", 20000f);
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBN2VENT"), true) && Equals(Plc.GetVariable("TM.DO_LLBVENTEXHAUST"), true), "LLB fast vent");
            Input("TM.AI_LLBPressure_Gauge", 760000f);
            Input("TM.DI_LLB_ATM_SENS", true);
            // The LLB must be Idle with vent and exhaust both closed before cooling can start.
            Until(() => Ll("LLB", "Idle") && Off("TM.DO_LLBN2VENT") && Off("TM.DO_LLBVENTEXHAUST"), "LLB vented", 5000);

            // Cooling, as the load lock's scheduler starts it: a vent that then flows N2 through
            // purge and exhaust for the cooling time.
            using (new Setting("LLB.Cooling.CoolingTime", 1))
            {
                // Cooling is started through the load lock's scheduler object, fetched from
                // TransferModule and cast to SchedulerLoadLock.
                var scheduler = (SchedulerLoadLock)TransferModule.Instance.GetScheduler(ModuleName.LLB);
                scheduler.Cooling();
                Until(() => Ll("LLB", "Cooling"), "LLB cooling");
                // Cooling flows N2 through purge and exhaust together, the same outputs the check
                // looks for.
                Until(() => Equals(Plc.GetVariable("TM.DO_LLBN2PURGE"), true) && Equals(Plc.GetVariable("TM.DO_LLBVENTEXHAUST"), true), "cooling flow", 5000);
                // With a cooling time of 1 the flow stops soon and the LLB goes back to Idle with
                // both outputs off.
                Until(() => Ll("LLB", "Idle") && Off("TM.DO_LLBN2PURGE") && Off("TM.DO_LLBVENTEXHAUST"), "LLB cooled", 5000);
            }

            // The foreline reading of 10 is given before the pump-down starts.
            Input("TM.AI_LLBForeline_Gauge", 10f);
            Assert.True(OP.DoOperation("LLB.Pump"));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBSOFTPUMP"), true), "LLB soft pump");
            // The atmosphere sensor goes off only after the soft pump has opened, as a real load
            // lock would read partway down.
            Input("TM.DI_LLB_ATM_SENS", false);
            Input("TM.AI_LLBPressure_Gauge", 1000f);
            Until(() => Equals(Plc.GetVariable("TM.DO_LLBFASTPUMP"), true), "LLB fast pump");
            Input("TM.AI_LLBPressure_Gauge", 50f);
            Until(() => Ll("LLB", "Idle") && Off("TM.DO_LLBFASTPUMP"), "LLB pumped");
        }

        [Fact]
        public void PurgeCyclesN2AndLeakCheckFailsOnAPressureRise()
        {
            LoadLockAtVacuum("LLA", "COM52");
            // A purge cycle count of 1 makes the routine run a single cycle.
            using (new Setting("LLA.PurgeCycleCount", 1))
            {
                // Below the purge pressure: N2 flows in until the load lock reaches it.
                Input("TM.AI_LLAPressure_Gauge", 5f);
                Assert.True(OP.DoOperation("LLA.Purging"));
                Until(() => Ll("LLA", "Purging"), "LLA purging");
                Until(() => Equals(Plc.GetVariable("TM.DO_LLAN2PURGE"), true), "purge N2 in", 5000);
                Input("TM.AI_LLAPressure_Gauge", 50f);
                // The purge ends with both the N2 purge and the fast pump outputs off and the LLA
                // back at Idle.
                Until(() => Ll("LLA", "Idle") && Off("TM.DO_LLAN2PURGE") && Off("TM.DO_LLAFASTPUMP"), "LLA purged", 5000);
            }

            Homed();
            Pump("COM51", true);
            // The leak check's pump time is set to 0 and its wait time to 1, so the test reaches
            // the pressure comparison within seconds.
            using (new Setting("TM.LeakCheckPumpTime", 0))
            using (new Setting("TM.LeakCheckWaitTime", 1))
            using (var alarms = new Alarms())
            {
                Input("TM.AI_TMPressure_Gauge", 1000f);
                Assert.True(OP.DoOperation("TM.Leak"));
                // A TM reading of 1000 leads the leak check to pump first, with the fast pump
                // open.
                Until(() => Equals(Plc.GetVariable("TM.DO_TMFASTPUMP"), true), "TM pumped to base", 5000);
                Input("TM.AI_TMPressure_Gauge", 50f);
                // Once the reading is 50 the fast pump closes, leaving the TM isolated for the
                // measurement.
                Until(() => Off("TM.DO_TMFASTPUMP"), "TM isolated for the leak check", 5000);
                // 1 mTorr more after the 1 s wait is 60 mTorr a minute, above the 30 allowed.
                Input("TM.AI_TMPressure_Gauge", 51f);
                Until(() => Tm("Error"), "TM in error (the timeout is 1 s)");
                // The alarm comes from the TM with Leakcheck in its text.
                alarms.Expect("TM", "Leakcheck");
            }
            // The gauge goes back to 50 so later tests do not start with a raised TM pressure.
            Input("TM.AI_TMPressure_Gauge", 50f);
        }

        [Fact]
        public void SwapAtALoadLockPicksItsWaferAndPlacesTheOtherBlades()
        {
            Homed();
            LoadLockAtVacuum("LLA", "COM52");
            // LLA slot 0 and both TM blade slots are cleared, so only the two wafers created below
            // are tracked.
            Clear(ModuleName.LLA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Assert.True(OP.DoOperation("CreateWafer", "LLA", 0));
            Assert.True(OP.DoOperation("CreateWafer", "TM", 1));
            // The wafers' InnerIds are kept, so the end of the test can check that the two wafers
            // traded places.
            string fromLoadLock = Wafers.GetWafer(ModuleName.LLA, 0).InnerId.ToString();
            string fromRobot = Wafers.GetWafer(ModuleName.TM, 1).InnerId.ToString();

            Robot.ClearWritten();
            // The first move picks from LLA slot 0 onto TM slot 0 with Blade1, and the second
            // places from TM slot 1 into the same LLA slot with Blade2; both run within a single
            // door open.
            var moves = new System.Collections.Generic.Queue<MoveItem>(new[]
            {
                new MoveItem(ModuleName.LLA, 0, ModuleName.TMRobot, 0, Hand.Blade1),
                new MoveItem(ModuleName.TMRobot, 1, ModuleName.LLA, 0, Hand.Blade2),
            });
            Assert.True(OP.DoOperation("TM.Swap", moves));
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Open"), true), "LLA TM door opened");
            Door("LLATSLITDOOR", true);
            Answer("PICK 1 SLOT 1 ARM A", "_RDY");
            // The PLACE on arm B is only checked after the PICK on arm A has been answered,
            // matching the order of the queue.
            Answer("PLACE 1 SLOT 1 ARM B", "_RDY");
            Until(() => Equals(Plc.GetVariable("TM.DO_LLATSLITDOOR_Close"), true), "LLA TM door closed");
            Door("LLATSLITDOOR", false);
            Until(() => Tm("Idle") && Wafers.GetWafer(ModuleName.TM, 0).InnerId.ToString() == fromLoadLock
                && Wafers.GetWafer(ModuleName.LLA, 0).InnerId.ToString() == fromRobot, "wafers exchanged");
            Clear(ModuleName.LLA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
        }

        [Fact]
        public void GotoTurnsTheArmToTheStationAndExtendRetractAtAnOpenPm()
        {
            Homed();
            Robot.ClearWritten();
            // A goto takes a single move with Hand.Both; the robot gets a GOTO for station 4
            // rather than a pick or place.
            Assert.True(OP.DoOperation("TM.Goto", Moves(ModuleName.TMRobot, 0, ModuleName.PMB, 0, Hand.Both)));
            Answer("GOTO N 4 R RE Z DOWN SLOT 1 ARM A", "_RDY");
            Until(() => Tm("Idle"), "TM idle after the turn");

            // The PMA slot and both blades are left empty, so the extend and retract below move no
            // wafer.
            Clear(ModuleName.PMA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            // PMA's slit door reads open, with opened on and closed off, before the extend is
            // sent.
            Input("PMA.DI_SlitDoor_Opened", true);
            Input("PMA.DI_SlitDoor_Closed", false);
            // Extend with Blade2 writes a PICK on arm B with the ENRT NR suffix.
            Assert.True(OP.DoOperation("TM.Extend", ModuleName.PMA, 0, Hand.Blade2));
            Answer("PICK 3 SLOT 1 ARM B ENRT NR", "_RDY");
            Until(() => Tm("Idle"), "TM idle after the extend");
            // An empty PM slot: the arm leaves as from a place.
            Assert.True(OP.DoOperation("TM.Retract", ModuleName.PMA, 0, Hand.Blade2));
            Answer("PLACE 3 SLOT 1 ARM B STRT NR", "_RDY");
            Until(() => Tm("Idle"), "TM idle after the retract");
        }

        [Fact]
        public void RetractWithNoRobotReplyFailsWithItsAlarmWithinTheExtendTimeout()
        {
            Homed();
            // PMA's door reads open before the retract is sent.
            Input("PMA.DI_SlitDoor_Opened", true);
            Input("PMA.DI_SlitDoor_Closed", false);
            using (new Setting("TM.ExtendTimeout", 1))
            using (var alarms = new Alarms())
            {
                // The retract is never answered, so only the 1 second extend timeout can end it.
                Assert.True(OP.DoOperation("TM.Retract", ModuleName.PMA, 0, Hand.Blade1));
                Until(() => Tm("Error"), "TM in error (the timeout is 1 s)");
                alarms.Expect("TM", "Retract");
            }
            // The robot answers late; home clears the error.
            Robot.Reply("_RDY\r\n");
        }

        [Fact]
        public void PumpWhosePressureNeverFallsFailsWithinThePumpingTimeout()
        {
            LoadLockAtVacuum("LLB", "COM53");
            // The gauge stays at 1000, so the load lock never gets down to base and the fast pump
            // step runs out of time.
            Input("TM.AI_LLBPressure_Gauge", 1000f);
            using (new Setting("LLB.PumpingTimeout", 1))
            using (var alarms = new Alarms())
            {
                Assert.True(OP.DoOperation("LLB.Pump"));
                Until(() => Equals(Plc.GetVariable("TM.DO_LLBFASTPUMP"), true), "LLB fast pump");
                Until(() => Ll("LLB", "Error"), "LLB in error (the timeout is 1 s)");
                // The alarm comes from LLB with kFastPump in its text.
                alarms.Expect("LLB", "kFastPump");
            }
            // The gauge goes back to 50 for later tests.
            Input("TM.AI_LLBPressure_Gauge", 50f);
        }

        [Fact]
        public void MovesFromAnEmptySlotOrIntoAnOccupiedOneAreRefused()
        {
            Homed();
            LoadLockAtVacuum("LLA", "COM52");
            Clear(ModuleName.LLA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Clear(ModuleName.PMA, 0, 1);
            Robot.ClearWritten();
            // Every refused move below is checked through its alarm, and the empty robot log at
            // the end shows that none of them reached the robot.
            using (var alarms = new Alarms())
            {
                // The operation's return value is not asserted, since the refusal shows up as an
                // alarm.
                OP.DoOperation("TM.Pick", Moves(ModuleName.LLA, 0, ModuleName.TMRobot, 0, Hand.Blade1));
                alarms.Expect("TM", "has no wafer");
                Until(() => Tm("Idle"), "TM still idle");
                OP.DoOperation("TM.PMPick", Moves(ModuleName.PMA, 0, ModuleName.TMRobot, 0, Hand.Blade1));
                alarms.Expect("TM", "PMA Slot 1 has no wafer");
                Until(() => Tm("Idle"), "TM still idle");

                // With a wafer now in LLA slot 0 and on TM slot 0, placing into that slot is
                // refused because it is taken.
                Assert.True(OP.DoOperation("CreateWafer", "LLA", 0));
                Assert.True(OP.DoOperation("CreateWafer", "TM", 0));
                OP.DoOperation("TM.Place", Moves(ModuleName.TMRobot, 0, ModuleName.LLA, 0, Hand.Blade1));
                // The place routine reports under the RT module.
                alarms.Expect("RT", "already has a wafer");
                Until(() => Tm("Idle"), "TM still idle");
                Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
                OP.DoOperation("TM.PMPlace", Moves(ModuleName.TMRobot, 0, ModuleName.PMA, 0, Hand.Blade1));
                alarms.Expect("TM", "PMA Slot 1 already has a wafer");
                Until(() => Tm("Idle"), "TM still idle");
            }
            // No command was written to the robot at any point after the ClearWritten above.
            Assert.Empty(Robot.WrittenMessages);
            // All three wafers created above are still tracked where they were made.
            Assert.True(Wafers.CheckHasWafer(ModuleName.LLA, 0) && Wafers.CheckHasWafer(ModuleName.TM, 0) && Wafers.CheckHasWafer(ModuleName.PMA, 0));
            Clear(ModuleName.LLA, 0, 1);
            Clear(ModuleName.TM, 0, 1);
            Clear(ModuleName.PMA, 0, 1);
        }

        [Fact]
        public void PmPickPreparesThePmOpensItsDoorAndTakesTheWaferOntoTheArm()
        {
            Homed();
            // PMA is brought to Idle at vacuum with its door closed before the pick.
            PmAtVacuum("PMA");
            Clear(ModuleName.PMA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));

            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.PMPick", Moves(ModuleName.PMA, 0, ModuleName.TMRobot, 0, Hand.Blade1)));
            // ThroughPmDoor handles the lift to position 2, the door opening, the PICK reply and
            // the door closing.
            ThroughPmDoor("PMA", "PICK 3 SLOT 1 ARM A");
            Until(() => Tm("Idle") && Pm("PMA", "Idle") && Wafers.CheckHasWafer(ModuleName.TM, 0) && Wafers.CheckNoWafer(ModuleName.PMA, 0), "wafer picked from PMA");
            Clear(ModuleName.TM, 0, 1);
            // Lift position 0 turns every lift sensor off, leaving the PM's lift as the start
            // leaves it.
            Lift("PMA", 0);
        }

        [Fact]
        public void PmPlacePreparesThePmPutsTheWaferInAndLiftsTheHeaterBack()
        {
            Homed();
            PmAtVacuum("PMB");
            // PMB slot 0 and both blades are cleared; the wafer is then made on TM slot 1, the
            // slot Blade2 places from.
            Clear(ModuleName.PMB, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Assert.True(OP.DoOperation("CreateWafer", "TM", 1));

            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.PMPlace", Moves(ModuleName.TMRobot, 1, ModuleName.PMB, 0, Hand.Blade2)));
            ThroughPmDoor("PMB", "PLACE 4 SLOT 1 ARM B");
            // The place done, the PM takes its heater to the process position.
            Until(() => Equals(Plc.GetVariable("PMB.DO_HT_Lift_Go_Position3"), true), "PMB lift to position 3");
            // The lift sensors must report position 3 before PMB can go back to Idle.
            Lift("PMB", 3);
            Until(() => Tm("Idle") && Pm("PMB", "Idle") && Wafers.CheckNoWafer(ModuleName.TM, 1) && Wafers.CheckHasWafer(ModuleName.PMB, 0), "wafer placed in PMB");
            Clear(ModuleName.PMB, 0, 1);
            Lift("PMB", 0);
        }

        [Fact]
        public void PmSwapTakesThePmWaferOnTheUpperBladeAndPutsTheLowerOnesIn()
        {
            Homed();
            PmAtVacuum("PMA");
            // The PMA slot and both blades are cleared, so the two wafers created below are the
            // only ones involved.
            Clear(ModuleName.PMA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
            Assert.True(OP.DoOperation("CreateWafer", "TM", 0));
            string fromPm = Wafers.GetWafer(ModuleName.PMA, 0).InnerId.ToString();
            string fromRobot = Wafers.GetWafer(ModuleName.TM, 0).InnerId.ToString();

            // As the TM robot's scheduler hands a PM exchange to the TM (it has no operation).
            Robot.ClearWritten();
            var moves = new System.Collections.Generic.Queue<MoveItem>(new[]
            {
                new MoveItem(ModuleName.PMA, 0, ModuleName.TMRobot, 1, Hand.FingerUpper),
                new MoveItem(ModuleName.TMRobot, 0, ModuleName.PMA, 0, Hand.FingerLower),
            });
            // The swap is posted straight to the TM entity's message queue with MSG.PMSwap cast to
            // int; true means the message was accepted.
            Assert.True(Singleton<RouteManager>.Instance.TM.CheckToPostMessage((int)TMEntity.MSG.PMSwap, moves));
            // FingerUpper is written as arm B and FingerLower as arm A, in the order the moves are
            // queued.
            ThroughPmDoor("PMA", "PICK 3 SLOT 1 ARM B", "PLACE 3 SLOT 1 ARM A");
            Until(() => Equals(Plc.GetVariable("PMA.DO_HT_Lift_Go_Position3"), true), "PMA lift to position 3");
            Lift("PMA", 3);
            // The PM wafer must end on TM slot 1, the robot's wafer in PMA, and TM slot 0 empty.
            Until(() => Tm("Idle") && Pm("PMA", "Idle") && Wafers.GetWafer(ModuleName.TM, 1).InnerId.ToString() == fromPm
                && Wafers.GetWafer(ModuleName.PMA, 0).InnerId.ToString() == fromRobot && Wafers.CheckNoWafer(ModuleName.TM, 0), "wafers exchanged");
            Clear(ModuleName.PMA, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Lift("PMA", 0);
        }

        [Fact]
        public void PmSwapWhoseDoorNeverOpensFailsWithinTheSwapTimeout()
        {
            Homed();
            PmAtVacuum("PMB");
            Clear(ModuleName.PMB, 0, 1);
            Clear(ModuleName.TM, 0, 2);
            Assert.True(OP.DoOperation("CreateWafer", "PMB", 0));
            Assert.True(OP.DoOperation("CreateWafer", "TM", 0));
            var moves = new System.Collections.Generic.Queue<MoveItem>(new[]
            {
                new MoveItem(ModuleName.PMB, 0, ModuleName.TMRobot, 1, Hand.FingerUpper),
                new MoveItem(ModuleName.TMRobot, 0, ModuleName.PMB, 0, Hand.FingerLower),
            });
            using (new Setting("TM.SwapTimeout", 1))
            using (var alarms = new Alarms())
            {
                Assert.True(Singleton<RouteManager>.Instance.TM.CheckToPostMessage((int)TMEntity.MSG.PMSwap, moves));
                // The swap prepares the PM first: its lift goes to position 2 before the TM door
                // opens.
                Until(() => Equals(Plc.GetVariable("PMB.DO_HT_Lift_Go_Position2"), true), "PMB lift to position 2");
                Lift("PMB", 2);
                // The door output comes on, but the PM's door sensors are never set to open.
                Until(() => Equals(Plc.GetVariable("TM.DO_PMBSlitDoor_Open"), true), "PMB door opened");
                // The door's opened sensor never comes on.
                Until(() => Tm("Error"), "TM in error (the timeout is 1 s)");
                alarms.Expect("TM", "Swap with PMB timed out");
            }
            // Nothing moved: both created wafers stay where they were and TM slot 1 is still
            // empty.
            Assert.True(Wafers.CheckHasWafer(ModuleName.PMB, 0) && Wafers.CheckHasWafer(ModuleName.TM, 0) && Wafers.CheckNoWafer(ModuleName.TM, 1));
            // The PM still stands ready for the pick; abort sends it back to idle.
            Assert.True(OP.DoOperation("PMB.PM_Abort"));
            Until(() => Pm("PMB", "Idle"), "PMB idle");
            Clear(ModuleName.PMB, 0, 1);
            Clear(ModuleName.TM, 0, 1);
            Lift("PMB", 0);
        }

        /// <summary>The Sky dry pump's status reply: bit 6 of the run status byte is the pump on.</summary>
        private static void Pump(string port, bool on) =>
            DeviceLink.Get(port).Reply("@00RUN_PARA123405607809010000123" + (on ? "\x00\x00\x40\x00\x00" : "\x00\x00\x00\x00\x00") + "0\r\n");

        /// <summary>
        /// Returns at once when the TM is already Idle; otherwise it homes with the pump already
        /// on, so the routine may pass step 3 before the wait sees it, which is why Idle is
        /// accepted as well as step 3.
        /// </summary>
        private static void Homed()
        {
            if (Tm("Idle"))
                return;
            Doors();
            Input("TM.DI_ALID_Closed", true);
            Pump("COM51", true);
            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.Home"));
            Answer("HOME ALL", "_RDY");
            Until(() => Tm("Idle") || Equals(DATA.Poll("TM.Home.StepNo"), 3), "TM pump check");
            // The pump status is given again so that a routine stopped at its pump check gets a
            // fresh on reply.
            Pump("COM51", true);
            Until(() => Tm("Idle"), "TM homed");
        }

        /// <summary>The load lock idle, its lid closed, its pump running and at the TM's vacuum.</summary>
        private static void LoadLockAtVacuum(string ll, string pumpPort)
        {
            // Each LL point name is built from the load lock's name, for example
            // TM.DI_LLALID_Closed and TM.DI_LLA_VAC_SENS for LLA.
            Input($"TM.DI_{ll}LID_Closed", true);
            Input($"TM.AI_{ll}Pressure_Gauge", 50f);
            Input($"TM.AI_{ll}Foreline_Gauge", 10f);
            // The TM's own gauge and vacuum sensor are set to match, since the load lock is meant
            // to be at the TM's vacuum.
            Input("TM.AI_TMPressure_Gauge", 50f);
            Input($"TM.DI_{ll}_VAC_SENS", true);
            Input("TM.DI_TM_VAC_SENS", true);
            Pump(pumpPort, true);
            // Homes the load lock only when it is not Idle, then waits in both cases until it is.
            if ((string)DATA.Poll($"{ll}.FsmState") != "Idle")
                Assert.True(OP.DoOperation($"{ll}.Home"));
            Until(() => (string)DATA.Poll($"{ll}.FsmState") == "Idle", ll + " idle");
        }

        /// <summary>
        /// Builds a queue holding a single move, the form the TM move operations take.
        /// </summary>
        private static System.Collections.Generic.Queue<MoveItem> Moves(ModuleName from, int fromSlot, ModuleName to, int toSlot, Hand hand) =>
            new System.Collections.Generic.Queue<MoveItem>(new[] { new MoveItem(from, fromSlot, to, toSlot, hand) });

        /// <summary>
        /// Deletes slots first through first+count-1, for example Clear(LLA, 0, 2) deletes slots 0
        /// and 1; results are not checked, so an empty slot does not fail the test.
        /// </summary>
        private static void Clear(ModuleName module, int first, int count)
        {
            for (int slot = first; slot < first + count; slot++)
                OP.DoOperation("DeleteWafer", ModuleHelper.Name(module), slot);
        }

        /// <summary>
        /// The opened and closed sensors are always set to opposite values, so the door reads fully
        /// open or fully closed.
        /// </summary>
        private static void Door(string door, bool open)
        {
            Input($"TM.DI_{door}_Opened", open);
            Input($"TM.DI_{door}_Closed", !open);
        }

        private static void Doors()
        {
            // Closes all six TM-side slit doors: the two load locks' and the four PMs'.
            foreach (var door in new[] { "LLATSLITDOOR", "LLBTSLITDOOR", "PMASlitDoor", "PMBSlitDoor", "PMCSlitDoor", "PMDSlitDoor" })
            {
                Input($"TM.DI_{door}_Opened", false);
                Input($"TM.DI_{door}_Closed", true);
            }
        }

        /// <summary>The PM homed and idle at the TM's vacuum, its slit door closed and the arm out of it.</summary>
        private static void PmAtVacuum(string pm)
        {
            // Starts with the door closed on both the TM's and the PM's sensors.
            PmDoor(pm, false);
            Input($"{pm}.DI_SensorVacSwitch", true);
            Input($"{pm}.AI_Chamber_Pressure", 50f);
            Input("TM.AI_TMPressure_Gauge", 50f);
            // The sensor for this PM reads that the robot arm is not extended into it.
            Input($"TM.DI_TMROBOTNOTEXTEND{pm}", true);
            // The PM is homed only when not Idle, and may take up to 10000 ms to get there.
            if (!Pm(pm, "Idle"))
            {
                Assert.True(OP.DoOperation($"{pm}.Home"));
                Until(() => Pm(pm, "Idle"), pm + " idle", 10000);
            }
        }

        /// <summary>The PM's slit door as the TM's and the PM's sensors read it (PMB's is its ATM door cylinder).</summary>
        private static void PmDoor(string pm, bool open)
        {
            Door($"{pm}SlitDoor", open);
            // PMA's own door points are named SlitDoor and any other PM's ATMDoorCylinder, for
            // example PMB.DI_ATMDoorCylinder_Opened.
            string own = pm == "PMA" ? "SlitDoor" : "ATMDoorCylinder";
            Input($"{pm}.DI_{own}_Opened", open);
            Input($"{pm}.DI_{own}_Closed", !open);
        }

        /// <summary>
        /// The PM prepares: its heater lift goes to the transfer position and the TM opens its door.
        /// The robot's commands are answered in turn, and the door closes again.
        /// </summary>
        private static void ThroughPmDoor(string pm, params string[] commands)
        {
            // The PM prepares first by sending its heater lift to position 2, and the test reports
            // that position back.
            Until(() => Equals(Plc.GetVariable($"{pm}.DO_HT_Lift_Go_Position2"), true), $"{pm} lift to position 2");
            Lift(pm, 2);
            Until(() => Equals(Plc.GetVariable($"TM.DO_{pm}SlitDoor_Open"), true), $"{pm} door opened");
            PmDoor(pm, true);
            // Each command is answered only after it has been written, in the order given, so the
            // list must match the order the robot receives them.
            foreach (string command in commands)
                Answer(command, "_RDY");
            Until(() => Equals(Plc.GetVariable($"TM.DO_{pm}SlitDoor_Close"), true), $"{pm} door closed");
            PmDoor(pm, false);
        }

        /// <summary>The PM's heater lift at one position (0: none, as the start leaves it); at position 2 the wafer-transfer switch is on.</summary>
        private static void Lift(string pm, int position)
        {
            // Turns the origin sensor off and then exactly one position sensor on; Lift("PMB", 3)
            // sets only Position3 on, and position 0 leaves all five off.
            Input($"{pm}.DI_HT_Lift_Origin", false);
            for (int i = 1; i <= 5; i++)
                Input($"{pm}.DI_HT_Lift_Position{i}", i == position);
            // The wafer-transfer sensor comes on only at position 2.
            Input($"{pm}.DI_WaferTransferPosi", position == 2);
        }

        /// <summary>
        /// The null-conditional ToString makes a missing state compare unequal instead of throwing.
        /// </summary>
        private static bool Pm(string pm, string state) => DATA.Poll($"{pm}.FsmState")?.ToString() == state;

        /// <summary>
        /// A point the PLC will not set fails the test at once, with the point's name as the
        /// message.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);


        /// <summary>
        /// Records every event fired while it exists, so a test can wait for a particular alarm.
        /// </summary>
        private sealed class Alarms : IDisposable
        {
            /// <summary>
            /// A concurrent queue, since events are added on the firing thread while Expect reads
            /// them on the test thread.
            /// </summary>
            private readonly ConcurrentQueue<EventItem> _seen = new ConcurrentQueue<EventItem>();

            /// <summary>
            /// Subscribing in the constructor and unsubscribing in Dispose limits recording to the
            /// using block.
            /// </summary>
            public Alarms() => Singleton<EventManager>.Instance.FireEvent += _seen.Enqueue;

            public void Dispose() => Singleton<EventManager>.Instance.FireEvent -= _seen.Enqueue;

            /// <summary>
            /// Waits for an event at Alarm level or higher whose Source matches exactly and whose
            /// Description contains the text; the list of seen events in the failure message is
            /// built when Expect is called.
            /// </summary>
            public void Expect(string source, string text) =>
                Until(() => _seen.Any(e => e.Level >= EventLevel.Alarm && e.Source == source && e.Description.Contains(text)),
                    $"an alarm of {source} with '{text}' (seen: " + string.Join(" | ", _seen.Select(e => $"{e.Source} {e.Description}")) + ")");
        }

        /// <summary>
        /// The state is cast to string, so a null state compares unequal to any name.
        /// </summary>
        private static bool Ll(string ll, string state) => (string)DATA.Poll($"{ll}.FsmState") == state;

        /// <summary>
        /// Only a value equal to false counts as off; a null or non-bool value does not.
        /// </summary>
        private static bool Off(string output) => Equals(Plc.GetVariable(output), false);

        /// <summary>
        /// Compares the TM's FSM state name with the given state.
        /// </summary>
        private static bool Tm(string state) => (string)DATA.Poll("TM.FsmState") == state;

        /// <summary>
        /// Replies only once the command, with its CRLF ending, has been written, so the reply
        /// cannot come before the routine sends it.
        /// </summary>
        private static void Answer(string command, string reply)
        {
            Until(() => Robot.WrittenMessages.Contains(command + "\r\n"), command + " written");
            Robot.Reply(reply + "\r\n");
        }

        /// <summary>
        /// Checks the condition every 20 ms and fails once more than timeoutMs has passed; with the
        /// default 5000 that is about 250 checks, and the failure message gives the TM state and
        /// every message written to the robot.
        /// </summary>
        private static void Until(Func<bool> condition, string what, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail($"Timed out waiting for {what}; TM {DATA.Poll("TM.FsmState")}; robot got: " + string.Join(" | ", Robot.WrittenMessages));
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
