/*
 * Drives the three chamber process modules of a running RT host through the same operation calls
 * the UI makes. Chamber inputs go into PLC variables and serial replies go into device links. Each
 * test then checks the state machine's FsmState, output points, published data and database rows.
 * Small polling helpers (Until, Becomes, Opens) bridge the asynchronous entity thread: a test
 * issues an operation, then waits with a deadline for its visible effect. The PLC, database and
 * devices are process-wide singletons, so inputs one test sets stay set for later tests; tests
 * reset them at the end or in finally blocks, and most start from a known state by homing.
 * Disposable helpers keep device replies flowing for the life of a using scope, and abort a
 * routine that is still running after a failed check.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Newtonsoft.Json.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Venus_Core;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The process modules RouteManager creates from the shipped Kepler2200 configuration (PMA
    /// JetPM2, PMB JetPM3, PMC JetPM1), driven by their operations as the UI invokes them, with
    /// chamber inputs given through the PLC stand-in.
    /// </summary>
    public class PmModuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the RT host start runs before every test;
        /// the singletons read below must exist by the time a test body runs.
        /// </summary>
        public PmModuleTests() => RtBoot.Start();

        /// <summary>
        /// Shared by every test in the process: an input written here keeps its value until some
        /// test writes it again.
        /// </summary>
        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;
        private static DatabaseManager Db => Singleton<DatabaseManager>.Instance;

        /// <summary>
        /// Polls ok every 20 ms until it holds or ms milliseconds pass, then evaluates it once more
        /// and returns that result, so a condition that turns true just at the deadline still
        /// passes. With the default 3000 ms, a condition that never holds costs about 3 s. Callers
        /// that only need the wait ignore the result.
        /// </summary>
        private static bool Until(Func<bool> ok, int ms = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!ok() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return ok();
        }

        /// <summary>
        /// Reads the entity's published FsmState; if the poll yields null the result is null, which
        /// never equals any state name.
        /// </summary>
        private static string State(string pm) => DATA.Poll($"{pm}.FsmState")?.ToString();

        /// <summary>
        /// On timeout the message carries the last state seen, e.g. "PMA is Homing, not Idle".
        /// </summary>
        private static void Becomes(string pm, string state, int ms = 3000) =>
            Assert.True(Until(() => State(pm) == state, ms), $"{pm} is {State(pm)}, not {state}");

        /// <summary>Invokes the operation as the UI does; it must be taken.</summary>
        private static void Do(string operation, params object[] args)
        {
            // The module is the first three characters, so "PMA.PM_Error" gives "PMA"; it is used
            // only in the failure message.
            string pm = operation.Substring(0, 3);
            // DoOperation returns false when the entity does not take the operation in its current
            // state, which is what the tests asserting refusals rely on.
            Assert.True(OP.DoOperation(operation, args), $"{operation} refused in {State(pm)}");
        }

        /// <summary>
        /// A false return from SetVariable fails the test with the point name, so an input that
        /// could not be written is caught where it was written.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        /// <summary>Closes the chamber's slit door as its feedback inputs tell (JetPM1 has none).</summary>
        private static void DoorClosed(string pm)
        {
            // PMA's door feedback is SlitDoor and PMB's is ATMDoorCylinder; any other module, here
            // PMC, gets no door inputs written.
            string door = pm == "PMA" ? "SlitDoor" : pm == "PMB" ? "ATMDoorCylinder" : null;
            if (door == null)
                return;
            // Both feedback inputs are written so the door reads closed and not opened; an open
            // door left by an earlier test would otherwise fail the home check.
            Input($"{pm}.DI_{door}_Opened", false);
            Input($"{pm}.DI_{door}_Closed", true);
        }

        [Theory]
        [InlineData("PMA")]
        [InlineData("PMB")]
        [InlineData("PMC")]
        public void HomeEndsIdleOnceTheChamberIsReady(string pm)
        {
            // Forcing Error first means Homed must take the chamber from Error to Idle, whatever
            // state the previous test left it in.
            Do($"{pm}.PM_Error");
            Becomes(pm, "Error");
            Homed(pm);
        }

        /// <summary>Homes the chamber with its slit door closed and waits for Idle.</summary>
        private static void Homed(string pm)
        {
            // The door must read closed before Home is sent, because with it open home never
            // completes and Becomes would time out.
            DoorClosed(pm);
            Do($"{pm}.Home");
            // The message is handled on the entity's thread: from Idle, first see it leave Idle.
            Until(() => State(pm) == "Homing", 1000);
            Becomes(pm, "Idle");
        }

        /// <summary>
        /// Equals with a boxed true is false for null, for non-bool values and for false, so a
        /// point that is not published reads as false.
        /// </summary>
        private static bool Flag(string name) => Equals(DATA.Poll(name), true);

        [Fact]
        public void AbortStopsHomeErrorIsLeftByHomeAndUntabledOperationsAreRefused()
        {
            Homed("PMA");
            // With the slit door open the chamber never reads homed, so home keeps running until aborted.
            Input("PMA.DI_SlitDoor_Closed", false);
            Input("PMA.DI_SlitDoor_Opened", true);
            Do("PMA.Home");
            Becomes("PMA", "Homing");
            // The 300 ms pause shows home is still waiting, rather than failing on the open door.
            Thread.Sleep(300);
            Assert.Equal("Homing", State("PMA"));
            // Abort from Homing returns the chamber to Idle, not Error.
            Do("PMA.PM_Abort");
            Becomes("PMA", "Idle");

            Do("PMA.PM_Error");
            Becomes("PMA", "Error");
            // Entering Error raises the alarm flag; the Homed call below must clear it.
            Assert.True(Flag("PMA.IsAlarm"));
            // The entity's table has no entry for these in Error (nor Reset in any state).
            Assert.False(OP.DoOperation("PMA.PM_Reset"));
            Assert.False(OP.DoOperation("PMA.PM_PumpDown"));
            Assert.False(OP.DoOperation("PMA.PM_Abort"));
            Assert.Equal("Error", State("PMA"));
            // Homed closes the door again before Home; home is the only way out of Error this test
            // shows.
            Homed("PMA");
            Assert.False(Flag("PMA.IsAlarm"));
            // The load-lock operations PMEntity subscribes have no entry in any state.
            Assert.False(OP.DoOperation("PMA.PM_PumpLoadLock"));
            Assert.False(OP.DoOperation("PMA.PM_VentLoadLock"));
            Assert.False(OP.DoOperation("PMA.PM_PurgeLoadLock"));
            // None of the refused operations changed the state.
            Assert.Equal("Idle", State("PMA"));
        }

        [Fact]
        public void OnlineNeedsTheChamberIncludedAndHomeReadyAndIncludeExcludeOnlyWhileOffline()
        {
            Homed("PMA");
            Do("PMA.PM_LineOn");
            // The online flag is set on the entity's thread, hence the wait rather than a direct
            // read.
            Assert.True(Until(() => Flag("PMA.IsOnline")));
            // Exclude is refused while online, and the include flag is untouched.
            Assert.False(OP.DoOperation("PMA.PM_ChamberExclude"));
            Assert.True(Flag("PMA.IsInclude"));
            Do("PMA.PM_LineOff");
            Assert.True(Until(() => !Flag("PMA.IsOnline")));

            // Once offline, Exclude is taken and clears the include flag at once.
            Do("PMA.PM_ChamberExclude");
            Assert.False(Flag("PMA.IsInclude"));
            Do("PMA.PM_LineOn");
            // LineOn is still taken as an operation while excluded, but 300 ms later the chamber
            // has not come online.
            Thread.Sleep(300);
            Assert.False(Flag("PMA.IsOnline"));
            Do("PMA.PM_ChamberInclude");
            Assert.True(Flag("PMA.IsInclude"));

            // An open slit door fails the chamber's home check, so it stays offline.
            Input("PMA.DI_SlitDoor_Closed", false);
            Input("PMA.DI_SlitDoor_Opened", true);
            Do("PMA.PM_LineOn");
            Thread.Sleep(300);
            Assert.False(Flag("PMA.IsOnline"));
            // Closing the door again is enough for the next LineOn to bring the chamber online.
            DoorClosed("PMA");
            Do("PMA.PM_LineOn");
            Assert.True(Until(() => Flag("PMA.IsOnline")));
            // Left offline so that later tests begin offline.
            Do("PMA.PM_LineOff");
            Assert.True(Until(() => !Flag("PMA.IsOnline")));
        }

        /// <summary>
        /// Reads an output point the entity drives; as with Flag, null or a non-bool reads false.
        /// </summary>
        private static bool Output(string point) => Equals(Plc.GetVariable(point), true);

        /// <summary>
        /// Waits up to 5 s for an output to reach the wanted value; with open false it waits for
        /// the output to go off, and the message reads "... is not off".
        /// </summary>
        private static void Opens(string point, bool open = true, int ms = 5000) =>
            Assert.True(Until(() => Output(point) == open, ms), $"{point} is not {(open ? "on" : "off")}");

        /// <summary>While it lives, the device sends the replies every 200 ms (a pump reporting its running state).</summary>
        private sealed class Feeding : IDisposable
        {
            /// <summary>
            /// Fires Send every 200 ms on a thread-pool thread until disposed; kept so that Dispose
            /// can stop it.
            /// </summary>
            private readonly Timer _timer;

            public Feeding(string port, params string[] replies)
            {
                // Each round replies every frame in the order given, looking the device link up by
                // port each time.
                void Send(object _)
                {
                    foreach (string reply in replies)
                        DeviceLink.Get(port).Reply(reply);
                }
                // The first round is sent synchronously, so the replies are delivered before the
                // constructor returns instead of after the timer's first 200 ms.
                Send(null);
                _timer = new Timer(Send, null, 200, 200);
            }

            public void Dispose() => _timer.Dispose();
        }

        /// <summary>PMA's Sky dry pump running and its Shim turbo pump at speed.</summary>
        private static IDisposable PmaPumpsRunning()
        {
            // This COM11 frame is the one the dry-pump test feeds when it waits for PumpIsRunning
            // to turn true. COM12 gets two frames each round, and with both fed the callers wait
            // for IsTurboPumpAtSpeed.
            var dry = new Feeding("COM11", "@00RUN_PARA123405607809010000123" + "\x00\x00\x40\x00\x00" + "0\r\n");
            var turbo = new Feeding("COM12", "MJ01PA032700\r", "MJ01NN\r");
            // Both feeders stop together when the returned object is disposed.
            return new Both(dry, turbo);
        }

        private sealed class Both : IDisposable
        {
            /// <summary>
            /// Disposed in order, a before b.
            /// </summary>
            private readonly IDisposable _a, _b;
            public Both(IDisposable a, IDisposable b) => (_a, _b) = (a, b);
            public void Dispose() { _a.Dispose(); _b.Dispose(); }
        }

        [Fact]
        public void PumpDownRoughsSoftThenFastThenOpensIsoAndVatAndEndsAtBasePressure()
        {
            Homed("PMA");
            Input("PMA.DI_TopLid_Closed", true);
            // A closed lid, a foreline already at 100 and a chamber at atmosphere (760000, in the
            // units where 100000 is 100 Torr) are the start conditions for this pump-down.
            Input("PMA.AI_Foreline_Pressure", 100f);
            Input("PMA.AI_Chamber_Pressure", 760000f);
            using var pumps = PmaPumpsRunning();
            // The turbo must read at speed before the pump-down is asked for.
            Assert.True(Until(() => Flag("PMA.IsTurboPumpAtSpeed")));
            var valve = DeviceLink.Get("COM13");
            // "A:0" has the pendulum valve read closed; "A:100000" later has it read fully open.
            valve.Reply("A:0\r\n");

            Do("PMA.PM_PumpDown");
            Becomes("PMA", "Pumping");
            // Pumping starts on the soft valve alone.
            Opens("PMA.DO_SOFT_PUMPING_VALVE");
            Assert.False(Output("PMA.DO_FAST_PUMPING_VALVE"));
            // 50000 is below the 75 Torr soft-pump limit the cycle purge test names, so fast
            // pumping opens and soft pumping closes.
            Input("PMA.AI_Chamber_Pressure", 50000f);
            Opens("PMA.DO_FAST_PUMPING_VALVE");
            Assert.False(Output("PMA.DO_SOFT_PUMPING_VALVE"));
            // Cleared so that the open command looked for below can only come from the crossover
            // to turbo pumping.
            valve.ClearWritten();
            // At 100 the fast path closes, the ISO valve to the turbo opens, and an open command
            // is written to the pendulum valve.
            Input("PMA.AI_Chamber_Pressure", 100f);
            Opens("PMA.DO_TMP_SRF_PUMPING_VALVE");
            Assert.False(Output("PMA.DO_FAST_PUMPING_VALVE"));
            Assert.True(Until(() => valve.WrittenText.Contains("O:")), valve.WrittenText);
            // With the valve reading fully open the state is still Pumping 300 ms later, because
            // base pressure has not been reached.
            valve.Reply("A:100000\r\n");
            Thread.Sleep(300);
            Assert.Equal("Pumping", State("PMA"));
            // 5 reaches base pressure and the pump-down ends in Idle.
            Input("PMA.AI_Chamber_Pressure", 5f);
            Becomes("PMA", "Idle");

            // A vent asked for while pumping stops the pump-down and vents.
            Input("PMA.DI_SensorCDAPressureOk", true);
            Input("PMA.AI_Chamber_Pressure", 760000f);
            // A 300 ms over-vent keeps the end of the vent short; the setting is disposed at the
            // end of the method.
            using var overVent = new Setting("PMA.OverVentTime", 300);
            Thread.Sleep(300);
            Do("PMA.PM_PumpDown");
            // The valve reads closed again, so the new pump-down restarts on the soft valve.
            valve.Reply("A:0\r\n");
            Opens("PMA.DO_SOFT_PUMPING_VALVE");
            // Cleared so that the close command looked for below comes from the vent.
            valve.ClearWritten();
            Do("PMA.PM_VentAtm");
            Becomes("PMA", "Venting");
            // Venting shuts the soft pumping valve and writes a close to the pendulum valve.
            Opens("PMA.DO_SOFT_PUMPING_VALVE", false);
            Assert.True(Until(() => valve.WrittenText.Contains("C:")), valve.WrittenText);
            // Acknowledging the close lets the vent go on; the ATM switch then ends it.
            valve.Reply("C:\r\n");
            Input("PMA.DI_SensorATMSwitch", true);
            Becomes("PMA", "Idle");
            // Reset so the next test does not start at atmosphere.
            Input("PMA.DI_SensorATMSwitch", false);
        }

        /// <summary>Lid and slit door closed, CDA pressure fine, not at atmosphere.</summary>
        private static void ReadyToVent(string pm, string lid)
        {
            // Homed also closes the door; the lid point's name differs by chamber, so it is passed
            // in.
            Homed(pm);
            Input($"{pm}.{lid}", true);
            Input($"{pm}.DI_SensorCDAPressureOk", true);
            // The ATM switch is off, so the vent has pressure to rise through before it can end.
            Input($"{pm}.DI_SensorATMSwitch", false);
        }

        [Theory]
        [InlineData("PMA", "DI_TopLid_Closed", "COM13", "DO_N2_VALVE")]
        [InlineData("PMB", "DI_LowerCoverSwitch_Closed", "COM23", "DO_VentValve")]
        public void VentClosesThePendulumValveThenHoldsN2OpenUntilAtmAndTheOverVentTime(string pm, string lid, string port, string n2)
        {
            ReadyToVent(pm, lid);
            // A 300 ms over-vent keeps the wait after atmosphere short enough to check it.
            using var overVent = new Setting($"{pm}.OverVentTime", 300);
            var valve = DeviceLink.Get(port);
            // Cleared so that the "C:" looked for below is the vent's own close command.
            valve.ClearWritten();

            Do($"{pm}.PM_VentAtm");
            Becomes(pm, "Venting");
            Assert.True(Until(() => valve.WrittenText.Contains("C:")), valve.WrittenText);
            // The close is acknowledged before N2 is checked, so the order checked is the pendulum
            // valve closing first, then N2 opening.
            valve.Reply("C:\r\n");
            Opens($"{pm}.{n2}");
            // The PVN22 output is named differently per chamber: "PMA.DO_PVN22_VALVE" and
            // "PMB.DO_PVN22Valve".
            Opens($"{pm}.DO_PVN22{(pm == "PMA" ? "_VALVE" : "Valve")}");
            // Without the ATM switch the vent keeps going.
            Thread.Sleep(300);
            Assert.Equal("Venting", State(pm));
            Input($"{pm}.DI_SensorATMSwitch", true);
            // 150 ms after atmosphere is inside the 300 ms over-vent time, so N2 must still be
            // open.
            Thread.Sleep(150);
            Assert.True(Output($"{pm}.{n2}"), "N2 closed before the over-vent time");
            // N2 closes once the over-vent time has passed; Opens waits up to 5 s.
            Opens($"{pm}.{n2}", false);
            Becomes(pm, "Idle");
            Input($"{pm}.DI_SensorATMSwitch", false);
        }

        [Fact]
        public void VentThatNeverReachesAtmFailsIntoErrorAndHomeRecovers()
        {
            ReadyToVent("PMA", "DI_TopLid_Closed");
            // A 1 s ATM timeout makes the failure come quickly; the ATM switch is never set in
            // this test.
            using var timeout = new Setting("PMA.CheckATMTimeout", 1);
            Do("PMA.PM_VentAtm");
            Becomes("PMA", "Venting");
            // The close is replied without first waiting for the command, so the vent gets as far
            // as opening N2.
            DeviceLink.Get("COM13").Reply("C:\r\n");
            Opens("PMA.DO_N2_VALVE");
            // 4000 ms allows for the 1 s timeout counted from the vent.
            Becomes("PMA", "Error", 4000);
            Assert.True(Flag("PMA.IsAlarm"));
            // Home leaves Error and clears the alarm for later tests.
            Homed("PMA");
        }

        [Fact]
        public void DryPumpStartEndsOnceTheForelineIsDownAndTheTurboStartEndsOnceItRuns()
        {
            Homed("PMA");
            // Followed by five zero bytes, as sent at 295, this frame is the one for which the
            // test waits to see both pumps stopped.
            const string skyFrame = "@00RUN_PARA123405607809010000123";
            var dry = DeviceLink.Get("COM11");
            dry.Reply(skyFrame + "\x00\x00\x00\x00\x00" + "0\r\n");
            DeviceLink.Get("COM12").Reply("MJ01NS\r");
            Assert.True(Until(() => !Flag("PMA.PumpIsRunning") && !Flag("PMA.TurboPumpIsRunning")));
            // The foreline is high, so launching the dry pump has to wait for it to fall.
            Input("PMA.AI_Foreline_Pressure", 5000f);
            dry.ClearWritten();

            Do("PMA.PM_PreLaunchPump");
            Becomes("PMA", "LaunchingPump");
            // The start command written to the dry pump.
            Assert.True(Until(() => dry.WrittenText.Contains("@00CON_FDP_ON\r")), dry.WrittenText);
            Thread.Sleep(300);
            // Still LaunchingPump 300 ms later, because the foreline stays at 5000.
            Assert.Equal("LaunchingPump", State("PMA"));
            // 100, the value the pump-down test starts from, is low enough to end the launch.
            Input("PMA.AI_Foreline_Pressure", 100f);
            Becomes("PMA", "Idle");

            // The turbo needs the dry pump running; it is on once the pump reports normal operation.
            var turbo = DeviceLink.Get("COM12");
            turbo.ClearWritten();
            // Disposed at the end of the block, so the running replies stop before the turbo is
            // set back to stopped.
            using (new Feeding("COM11", skyFrame + "\x00\x00\x40\x00\x00" + "0\r\n"))
            {
                Assert.True(Until(() => Flag("PMA.PumpIsRunning")));
                // Taken once PumpIsRunning reads true; it starts the turbo.
                Do("PMA.PM_WaitProceedPump");
                Becomes("PMA", "LaunchingTurboPump");
                Assert.True(Until(() => turbo.WrittenText.Contains("MJ01RT9E\r")), turbo.WrittenText);
                // The "MJ01NN" frame, also part of the running feeder, ends the turbo launch.
                turbo.Reply("MJ01NN\r");
                Becomes("PMA", "Idle");
            }
            // Leaves the turbo reading stopped for later tests.
            turbo.Reply("MJ01NS\r");
        }

        [Fact]
        public void GasFlowOpensTheSticksWithASetpointAndSetsTheirMfcsUntilToggledOff()
        {
            Homed("PMA");
            // A flow reading of 5, matching 50 sccm at 5 % of a 1000 sccm scale, the setpoint
            // asked for below.
            Input("PMA.AI_MfcGas1_Flow", 5f);
            using var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.TurboPumpIsRunning")));
            DeviceLink.Get("COM13").Reply("A:5000\r\n");

            Do("PMA.PM_GasFlowing", 50.0, 0.0);
            Becomes("PMA", "GasFlowing");
            Opens("PMA.DO_MFC1_VALVE");
            Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 5f)), $"{Plc.GetVariable("PMA.AO_MfcGas1_SetPoint")}");
            Assert.False(Output("PMA.DO_MFC2_VALVE"));

            // With no setpoints, the same operation toggles the flow off and returns to Idle.
            Do("PMA.PM_GasFlowing");
            Becomes("PMA", "Idle");
            Opens("PMA.DO_MFC1_VALVE", false);
            Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 0f)));

            // A later run given fewer setpoints flows none of the lines it was not given.
            Do("PMA.PM_GasFlowing", 0.0, 30.0);
            Opens("PMA.DO_MFC2_VALVE");
            Do("PMA.PM_GasFlowing");
            Becomes("PMA", "Idle");
            Do("PMA.PM_GasFlowing", 50.0);
            Opens("PMA.DO_MFC1_VALVE");
            Thread.Sleep(300);
            Assert.False(Output("PMA.DO_MFC2_VALVE"));
            Do("PMA.PM_GasFlowing");
            Becomes("PMA", "Idle");
            // The pendulum valve reads closed again for later tests.
            DeviceLink.Get("COM13").Reply("A:0\r\n");
        }

        [Fact]
        public void RfOnTakesItsSetpointsFromTheOperationAndSwitchesTheGeneratorOffAfterItsTime()
        {
            Homed("PMA");
            // Generator interlock and shield-cover inputs are set for the RF run and reset at the
            // end.
            Input("PMA.DI_GeneratorInterlock", true);
            Input("PMA.DI_TOPShieldCoverClosedAlarm", true);
            // The fast pumping valve is opened by hand for the RF run and closed again at the end.
            Do("PMA.ControlValve", "FastPump", true);
            Opens("PMA.DO_FAST_PUMPING_VALVE");
            var rf = DeviceLink.Get("COM15");
            rf.ClearWritten();

            // Source 300 W, no bias, for 1.9 s (not 1 s), match held.
            var on = Stopwatch.StartNew();
            Do("PMA.PM_RFOn", 300.0, 0.0, 1.9, 0, 0.0, 0.0);
            Becomes("PMA", "RfPowering");
            // The generator is switched on ("G") and set to 300 W, written as "0300 W"; the off
            // command "S" must not be sent yet.
            Assert.True(Until(() => rf.WrittenText.Contains("G\r") && rf.WrittenText.Contains("0300 W\r")), rf.WrittenText);
            Assert.DoesNotContain("S\r", rf.WrittenText);
            // The routine ends 1 s after the RF time.
            Thread.Sleep(Math.Max(0, 2400 - (int)on.ElapsedMilliseconds));
            Assert.Equal("RfPowering", State("PMA"));
            Becomes("PMA", "Idle", 4000);
            // The generator is switched off at the end.
            Assert.Contains("S\r", rf.WrittenText);
            Do("PMA.ControlValve", "FastPump", false);
            Input("PMA.DI_GeneratorInterlock", false);
            Input("PMA.DI_TOPShieldCoverClosedAlarm", false);
        }

        /// <summary>
        /// A JetPM2 process recipe as the recipe editor creates it, its steps timed: the first 600 s
        /// with a chamber pressure setpoint and gas 1 flowing, the second 1 s with the gas off, the
        /// two run twice, the third 600 s with gas 1 at 20 sccm.
        /// </summary>
        private static string ThreeStepRecipe(string name)
        {
            // Starts from the editor's default JetPM2 process recipe; its first step's units are
            // then adjusted by unit name.
            var recipe = JObject.Parse(RecipeUnity.CreateRecipe(JetChamber.JetPM2, RecipeType.Process, name, "admin"));
            var first = (JObject)recipe["Steps"][0];
            var units = (JArray)first["LstUnit"];
            foreach (var unit in units)
            {
                switch ((string)unit["UnitName"])
                {
                    case "ControlPressureUnit":
                        // The pressure is controlled on chamber pressure at 50; with full range
                        // 1000 this reaches the pendulum valve as "S:00050000".
                        unit["PressureUnitMode"] = (int)PressureUnitMode.ChamberPressure;
                        unit["StartValue"] = 50;
                        break;
                    case "GasUnit":
                        // 40 sccm is 4 % of a 1000 sccm scale, the value the tests expect on
                        // AO_MfcGas1_SetPoint.
                        unit["Gas1"] = 40;
                        break;
                }
            }
            // No heater lift in this test: the unit list is the recipe's own choice.
            units.Where(u => (string)u["UnitName"] == "HeaterUnit").ToList().ForEach(u => u.Remove());
            first["StepNo"] = 1;
            first["Time"] = 600;
            // Cloned before the cycle fields are set, so step 2 does not open a cycle of its own.
            var second = (JObject)first.DeepClone();
            first["CycleStart"] = true;
            // The steps from this one up to the one marked CycleEnd run twice.
            first["CycleNumber"] = 2;
            second["StepNo"] = 2;
            second["Time"] = 1;
            second["CycleEnd"] = true;
            ((JArray)second["LstUnit"]).Where(u => (string)u["UnitName"] == "GasUnit").ToList().ForEach(u => u["Gas1"] = 0);
            ((JArray)recipe["Steps"]).Add(second);
            // Cloned after the cycle fields were set, so step 3 also carries CycleStart,
            // CycleNumber 2 and Time 600.
            var third = (JObject)first.DeepClone();
            third["StepNo"] = 3;
            ((JArray)third["LstUnit"]).Where(u => (string)u["UnitName"] == "GasUnit").ToList().ForEach(u => u["Gas1"] = 20);
            ((JArray)recipe["Steps"]).Add(third);
            // Serialized back to the JSON text that SaveRecipe takes.
            return recipe.ToString();
        }

        [Fact]
        public void ARecipeRunsItsTimedStepsInOrderEndsStepsByHandAndRecordsTheProcess()
        {
            Homed("PMA");
            // A random 8-hex-digit suffix, so the process_data query below finds this run's row
            // alone.
            string name = "pm" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(Singleton<RecipeFileManager>.Instance.SaveRecipe("PMA", "Process", name, ThreeStepRecipe(name), false, false));
            // A recipe run needs a wafer in slot 0 of PMA; the finally block deletes it.
            Singleton<WaferManager>.Instance.CreateWafer(ModuleName.PMA, 0, WaferStatus.Normal);
            Input("PMA.DI_GeneratorInterlock", true);
            Input("PMA.DI_TopLid_Closed", true);
            Input("PMA.AI_Foreline_Pressure", 100f);
            // The chamber starts at 5, the base pressure the pump-down test ends on.
            Input("PMA.AI_Chamber_Pressure", 5f);
            using var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.IsTurboPumpAtSpeed")));
            var valve = DeviceLink.Get("COM13");
            valve.ClearWritten();
            try
            {
                Do("PMA.PM_ExecuteRecipe", name, "w1", "Process");
                Becomes("PMA", "Process");
                // The chamber is pumped to base pressure first: ISO and pendulum valve open.
                Opens("PMA.DO_TMP_SRF_PUMPING_VALVE");
                Assert.True(Until(() => valve.WrittenText.Contains("O:")), valve.WrittenText);
                // The valve reads fully open, letting the pump-down to base pressure finish.
                valve.Reply("A:100000\r\n");

                // Step 1: pressure setpoint 50 of full range 1000 and gas 1 at 40 sccm (4 % of scale).
                Assert.True(Until(() => valve.WrittenText.Contains("S:00050000")), valve.WrittenText);
                Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 4f)), $"{Plc.GetVariable("PMA.AO_MfcGas1_SetPoint")}");
                Opens("PMA.DO_MFC1_VALVE");
                // Step 1 would last 600 s: it is ended by hand; step 2 sets gas 1 off; ended by hand
                // too, it leads back to step 1, which runs again until it is ended by hand; step 2
                // then ends after its second; the last step (600 s, gas 1 at 2 % of scale) ended by
                // hand ends the recipe.
                for (int pass = 1; pass <= 2; pass++)
                {
                    Thread.Sleep(300);
                    Assert.Equal("Process", State("PMA"));
                    Assert.Equal(4f, Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"));
                    Do("PMA.ManualEndStep");
                    Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 0f)), $"{Plc.GetVariable("PMA.AO_MfcGas1_SetPoint")}");
                    if (pass == 1)
                    {
                        Do("PMA.ManualEndStep");
                        Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 4f)), $"{Plc.GetVariable("PMA.AO_MfcGas1_SetPoint")}");
                    }
                }
                // 4000 ms covers step 2's 1 s before step 3 sets gas 1 to 2.
                Assert.True(Until(() => Equals(Plc.GetVariable("PMA.AO_MfcGas1_SetPoint"), 2f), 4000), $"{Plc.GetVariable("PMA.AO_MfcGas1_SetPoint")}");
                Thread.Sleep(300);
                Assert.Equal("Process", State("PMA"));
                Do("PMA.ManualEndStep");
                Becomes("PMA", "Idle", 4000);
                var record = Db.Query("SELECT process_status FROM process_data WHERE recipe_name = @p0", name);
                // Single fails unless exactly one row carries this recipe's unique name.
                Assert.Equal("Success", record.Rows.Cast<System.Data.DataRow>().Single()[0]);
            }
            finally
            {
                Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.PMA, 0);
                Input("PMA.DI_GeneratorInterlock", false);
                // The valve reads closed again for later tests.
                valve.Reply("A:0\r\n");
            }
        }

        /// <summary>On leaving the test, aborts what the chamber still runs (after a failed check).</summary>
        private sealed class Settles : IDisposable
        {
            private readonly string _pm;
            public Settles(string pm) => _pm = pm;

            public void Dispose()
            {
                // Waits only on an abort the entity takes. In Error an abort is refused, as the
                // abort test shows, so a chamber left in Error stays there.
                if (State(_pm) != "Idle" && OP.DoOperation($"{_pm}.PM_Abort"))
                    Until(() => State(_pm) == "Idle");
            }
        }

        /// <summary>PMA pumped down: lid closed, foreline and chamber low, pumps at speed, ISO valve open.</summary>
        private static IDisposable PmaPumpedDown(float chamber = 5f)
        {
            Homed("PMA");
            Input("PMA.DI_TopLid_Closed", true);
            Input("PMA.AI_Foreline_Pressure", 100f);
            Input("PMA.AI_Chamber_Pressure", chamber);
            var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.IsTurboPumpAtSpeed")));
            // The ISO valve to the turbo is opened by hand, as a pumped-down chamber needs.
            Do("PMA.ControlValve", "TMPSRFPumping", true);
            Opens("PMA.DO_TMP_SRF_PUMPING_VALVE");
            // The caller owns the returned feeders; disposing them stops the pump replies.
            return pumps;
        }

        /// <summary>
        /// Convert.ToSingle turns null into 0, so an unset point reads 0.
        /// </summary>
        private static float Ao(string point) => Convert.ToSingle(Plc.GetVariable(point));

        [Fact]
        public void MfcVerificationSealsTheChamberWithTheGasFlowingAndTakesTheFlowFromThePressureRise()
        {
            using var pumps = PmaPumpedDown();
            // Each phase is shortened to 1 s; these settings are disposed at the end of the
            // method.
            using var pumping = new Setting("PMA.MFCVerification.PumpingTime", 1);
            using var flowing = new Setting("PMA.MFCVerification.GasFlowTime", 1);
            using var holding = new Setting("PMA.MFCVerification.HoldTime", 1);
            var valve = DeviceLink.Get("COM13");
            // "P:5000" gives a pressure of 5 (5000 millionths of 1000), matching the chamber
            // input, and "A:100000" has the valve read fully open.
            valve.Reply("P:5000\r\n");
            valve.Reply("A:100000\r\n");
            valve.ClearWritten();

            // Declared after the other usings, so it is disposed first and aborts a leftover
            // routine while the pumps are still fed.
            using var settle = new Settles("PMA");
            Do("PMA.PM_MFCVerification", "MFC1", 50.0, 1);
            Becomes("PMA", "GasVerifying");
            // Pumped through the fully open pendulum valve, then gas 1 at 50 sccm (5 % of its scale).
            Assert.True(Until(() => valve.WrittenText.Contains("R:100000")), valve.WrittenText);
            Opens("PMA.DO_PV11_VALVE");
            Opens("PMA.DO_MFC1_VALVE");
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 5f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
            // After the flow time the pendulum valve closes; the chamber is sealed once it reads closed.
            Assert.True(Until(() => valve.WrittenText.Contains("C:")), valve.WrittenText);
            // Reading closed seals the chamber.
            valve.Reply("A:0\r\n");
            Thread.Sleep(2300);
            // After this wait the pressure rises from 5 to 20; only a positive calculated flow is
            // checked below, not a particular number.
            Input("PMA.AI_Chamber_Pressure", 20f);
            // Gas off, and the chamber pumped down again through the ISO and pendulum valves.
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 0f, 4000));
            Opens("PMA.DO_PV11_VALVE", false);
            // The valve open again and the pressure back at 5 let the final pump-down end.
            valve.Reply("A:100000\r\n");
            Input("PMA.AI_Chamber_Pressure", 5f);
            Becomes("PMA", "Idle", 6000);

            // Exactly one calibration entry is published for this run, carrying the 50 sccm
            // setpoint.
            var result = ((System.Collections.IEnumerable)DATA.Poll("PMA.MFCCalibrationDatas")).Cast<MFCCalibrationData>().Single();
            Assert.Equal(50f, result.Setpoint);
            Assert.True(result.CalculateValue > 0, $"{result.CalculateValue}");
        }

        [Fact]
        public void GasLinePurgePumpsThenPurgesTheChosenLineForEachCycleAndLeavesItClosed()
        {
            Homed("PMA");
            Input("PMA.DI_TopLid_Closed", true);
            using var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.PumpIsRunning")));
            // One cycle, with 1 s pump and flow times, keeps the routine short.
            using var cycles = new Setting("PMA.Purge.GasPurgeCycleCount", 1);
            using var pumpTime = new Setting("PMA.Purge.GasPurgePumpTime", 1);
            using var flowTime = new Setting("PMA.Purge.GasPurgeFlowTime", 1);

            using var settle = new Settles("PMA");
            // The line is given as the string "1".
            Do("PMA.GasLinePurge", "1");
            Becomes("PMA", "GaslinePurging");
            // Line 1 pumped: its PV12 and the N2 purge valve open, its MFC fully open.
            Opens("PMA.DO_PV12_VALVE");
            Opens("PMA.DO_N2_PURGE2_VALVE");
            // During pumping the line's MFC is written 100 %.
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 100f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
            Assert.False(Output("PMA.DO_PVN21_VALVE"));
            // Then purged through PVN21, which closes when the purge time is over.
            Opens("PMA.DO_PVN21_VALVE", true, 4000);
            Opens("PMA.DO_PVN21_VALVE", false, 4000);
            Becomes("PMA", "Idle", 4000);
            // The MFC is back at 0 once the routine ends.
            Assert.Equal(0f, Ao("PMA.AO_MfcGas1_SetPoint"));
            // The routine leaves the line's pump valves as they are.
            Do("PMA.ControlValve", "PV12", false);
            Do("PMA.ControlValve", "N2Purge2", false);
        }

        [Fact]
        public void GasBoxLeakCheckFillsTheChosenLinesHoldsAndWritesItsRateToTheLeakCheckRecord()
        {
            Homed("PMA");
            Input("PMA.DI_TopLid_Closed", true);
            using var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.TurboPumpIsRunning")));
            var valve = DeviceLink.Get("COM13");
            valve.Reply("P:50000\r\n");
            // gas_lines stores the chosen lines as "Gas2,", with a trailing comma.
            string count = "SELECT count(*) FROM leak_check_data WHERE module_name = @p0 AND gas_lines = @p1";
            // Counted first, so the +1 check holds whatever earlier runs stored.
            long before = Convert.ToInt64(Db.Query(count, "PMA", "Gas2,").Rows[0][0]);

            // Pump 1 s, hold 1 s, limit 10 per minute, gas line 2, no vent line.
            using var settle = new Settles("PMA");
            // After the pump and hold times, limit and line, false asks for no vent line and
            // "GasBox" is the mode the record stores.
            Do("PMA.PM_SoakLeakCheck", 1, 1, 10.0, "2", false, "GasBox");
            Becomes("PMA", "GasLeakChecking");
            Thread.Sleep(300);
            Assert.Equal("Pump To BasePressure", DATA.Poll("PMA.GasLeakCheck.Step"));
            // 500 millionths of 1000 is a pressure of 0.5, low enough to reach base pressure.
            valve.Reply("P:500\r\n");
            // Line 2 flows its full N2 scale (1000 of 1000 sccm).
            Assert.True(Until(() => Ao("PMA.AO_MfcGas2_SetPoint") == 100f), $"{Ao("PMA.AO_MfcGas2_SetPoint")}");
            Opens("PMA.DO_MFC2_VALVE");
            Assert.True(Until(() => Equals(DATA.Poll("PMA.GasLeakCheck.Step"), "Leak Check"), 4000), $"{DATA.Poll("PMA.GasLeakCheck.Step")}");
            // The pressure at the end of the hold is 0.6.
            valve.Reply("P:600\r\n");
            Becomes("PMA", "Idle", 4000);
            Assert.Equal(0f, Ao("PMA.AO_MfcGas2_SetPoint"));

            Assert.Equal(before + 1, Convert.ToInt64(Db.Query(count, "PMA", "Gas2,").Rows[0][0]));
            var row = Db.Query("SELECT result, leak_rate, mode FROM leak_check_data WHERE module_name = @p0 AND gas_lines = @p1 ORDER BY operate_time DESC LIMIT 1", "PMA", "Gas2,").Rows[0];
            Assert.Equal("Success", row[0]);
            // Trace: 0.5 to 0.6 over the 1 s hold is 0.1 per second, or 6 per minute, under the
            // limit of 10, hence Success.
            Assert.Equal(6.0, Convert.ToDouble(row[1]), 3);
            Assert.Equal("GasBox", row[2]);
        }

        [Fact]
        public void CyclePurgeVentsPumpsSoftThenFastAndPurgesThroughTheIsoAndPendulumValves()
        {
            // The chamber starts at 800, below the 100000 vent pressure, so the cycle begins by
            // venting.
            using var pumps = PmaPumpedDown(800f);
            using var cycles = new Setting("PMA.Purge.PurgeCycleCount", 1);
            // A 5 s pump time keeps the ISO and pendulum phase long enough to see both commands.
            using var pumpTime = new Setting("PMA.Purge.PurgePumpTime", 5);
            // Vented to 100 Torr, so that the soft pump (down to 75 Torr) has work to do.
            using var vent = new Setting("PMA.Purge.PurgeVentPressure", 100000);
            var valve = DeviceLink.Get("COM13");
            valve.ClearWritten();
            using var settle = new Settles("PMA");

            Do("PMA.PM_CyclePurge");
            Becomes("PMA", "Purging");
            // The cycle begins with the pump paths and the pendulum valve shut.
            Assert.True(Until(() => valve.WrittenText.Contains("C:"), 2000), valve.WrittenText);
            // The soft valve is still shut while venting.
            Assert.False(Output("PMA.DO_SOFT_PUMPING_VALVE"));
            // Vented to the purge vent pressure, the ISO valve closes and the soft pump opens.
            Input("PMA.AI_Chamber_Pressure", 100000f);
            // 9000 ms allows for the vent to be seen before the ISO valve closes.
            Opens("PMA.DO_TMP_SRF_PUMPING_VALVE", false, 9000);
            Opens("PMA.DO_SOFT_PUMPING_VALVE", true, 4000);
            Assert.False(Output("PMA.DO_FAST_PUMPING_VALVE"));
            Input("PMA.AI_Chamber_Pressure", 50000f);
            Opens("PMA.DO_FAST_PUMPING_VALVE");
            Assert.False(Output("PMA.DO_SOFT_PUMPING_VALVE"));
            Input("PMA.AI_Chamber_Pressure", 100f);
            // At 100 the fast path closes before the ISO valve opens.
            Opens("PMA.DO_FAST_PUMPING_VALVE", false);
            // Then the ISO valve and the pendulum valve open, and close again at the cycle's end.
            Opens("PMA.DO_TMP_SRF_PUMPING_VALVE", true, 4000);
            // Cleared so that the "O:" looked for is from this phase.
            valve.ClearWritten();
            Assert.True(Until(() => valve.WrittenText.Contains("O:"), 4000), valve.WrittenText);
            // 8000 ms covers the 5 s pump time before the valve closes.
            Assert.True(Until(() => valve.WrittenText.Contains("C:"), 8000), valve.WrittenText);
            Becomes("PMA", "Idle", 4000);
        }

        [Fact]
        public void StartCleanRunsACleanRecipeOnTheEmptyChamberAndRecordsIt()
        {
            string name = "cl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var recipe = JObject.Parse(RecipeUnity.CreateRecipe(JetChamber.JetPM2, RecipeType.Clean, name, "admin"));
            var step = (JObject)recipe["Steps"][0];
            var units = (JArray)step["LstUnit"];
            // The heater unit is removed and gas 1 set to 40 sccm.
            units.Where(u => (string)u["UnitName"] == "HeaterUnit").ToList().ForEach(u => u.Remove());
            units.Where(u => (string)u["UnitName"] == "GasUnit").ToList().ForEach(u => u["Gas1"] = 40);
            step["StepNo"] = 1;
            // A 1 s step keeps the clean short.
            step["Time"] = 1;
            // Saved under the Clean type that PM_StartClean reads from.
            Assert.True(Singleton<RecipeFileManager>.Instance.SaveRecipe("PMA", "Clean", name, recipe.ToString(), false, false));
            using var pumps = PmaPumpedDown();
            Input("PMA.DI_GeneratorInterlock", true);
            var valve = DeviceLink.Get("COM13");
            valve.Reply("A:100000\r\n");
            using var settle = new Settles("PMA");
            try
            {
                // No wafer is created and the wafer id is empty, since a clean runs on the empty
                // chamber.
                Do("PMA.PM_StartClean", name, "", "Clean");
                Becomes("PMA", "Clean");
                // Its one step: gas 1 at 40 sccm (4 % of scale) for a second.
                Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 4f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
                Becomes("PMA", "Idle", 5000);
                // At its end the valves close and the turbo's purge valve opens again.
                Opens("PMA.DO_MFC1_VALVE", false);
                Opens("PMA.DO_TMP_SRF_PURGE_VALVE");
                var record = Db.Query("SELECT process_status, recipe_type FROM process_data WHERE recipe_name = @p0", name);
                var row = record.Rows.Cast<System.Data.DataRow>().Single();
                Assert.Equal("Success", row[0]);
                // The record marks the run as a clean rather than a process.
                Assert.Equal("Clean", row[1]);
            }
            finally
            {
                Input("PMA.DI_GeneratorInterlock", false);
            }
        }

        [Fact]
        public void PartialPressureTestStepsTheGasUpTenTimesAndRecordsThePressureOfEach()
        {
            using var pumps = PmaPumpedDown();
            var valve = DeviceLink.Get("COM13");
            valve.Reply("A:100000\r\n");
            // "P:2000" is a pressure of 2 (2000 millionths of 1000) for every step.
            valve.Reply("P:2000\r\n");
            valve.ClearWritten();
            using var settle = new Settles("PMA");

            // Gas 1, each flow held 100 ms before its pressure is read.
            Do("PMA.PartialPressureTest", 1, 100);
            Becomes("PMA", "PartialPressureChecking");
            // The pendulum valve is driven fully open first.
            Assert.True(Until(() => valve.WrittenText.Contains("R:100000")), valve.WrittenText);
            // 10 %, 20 %, … of the N2 scale.
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 10f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 20f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
            // 15000 ms allows for all ten steps.
            Becomes("PMA", "Idle", 15000);
            // Ten readings of pressure 2, each written "2,", give "2,2,2,2,2,2,2,2,2,2,".
            Assert.Equal(string.Concat(Enumerable.Repeat("2,", 10)), DATA.Poll("PMA.PartialPressureResult"));
            // Gas 1 is off again at the end.
            Assert.Equal(0f, Ao("PMA.AO_MfcGas1_SetPoint"));
        }

        [Fact]
        public void VatPerformanceTestStepsThePendulumValveOpenWithTheGasFlowingAndRecordsEachStep()
        {
            using var pumps = PmaPumpedDown();
            var valve = DeviceLink.Get("COM13");
            valve.Reply("A:100000\r\n");
            // "P:25000" is a pressure of 25.
            valve.Reply("P:25000\r\n");
            valve.ClearWritten();
            using var settle = new Settles("PMA");

            // Gas 1 at 50 sccm, each position held 100 ms before the pressure is read.
            Do("PMA.VATPerformanceTest", 1, 100, 50);
            // This is the state name the entity shows while the test runs.
            Becomes("PMA", "VATPerformanceFinishing");
            // The first position written is "R:005000"; the second, "R:010000", follows within 4
            // s.
            Assert.True(Until(() => valve.WrittenText.Contains("R:005000")), valve.WrittenText);
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 5f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
            Assert.True(Until(() => valve.WrittenText.Contains("R:010000"), 4000), valve.WrittenText);
            // Its 20 positions take 2 s each: stopped after the second, with set point / pressure recorded.
            Assert.True(Until(() => Equals(DATA.Poll("PMA.VATPerformanceResult"), "2,2,"), 4000), $"{DATA.Poll("PMA.VATPerformanceResult")}");
            // Aborted after two of the twenty positions.
            Do("PMA.PM_Abort");
            Becomes("PMA", "Idle");
            Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 0f));
        }

        [Fact]
        public void BacksideHeliumOfJetPM1IsSetByPressureOrByFlow()
        {
            // PMC is not homed first; the operation is taken as it is. By pressure, the control
            // mode reads 1 and the He down valve opens.
            Assert.True(OP.DoOperation("PMC.SetBacksideHePressure", 500));
            Assert.True(Until(() => Ao("PMC.AO_BacksideHe_Pressure_SetPoint") == 500f));
            Opens("PMC.DO_HeDownValve");
            Assert.Equal(1f, Ao("PMC.AO_BacksideHe_Control_Mode"));

            // By flow at 0, the mode reads 0, the valve closes and the He MFC is written 0.
            Assert.True(OP.DoOperation("PMC.SetBacksideHeFlow", 0.0));
            Opens("PMC.DO_HeDownValve", false);
            Assert.Equal(0f, Ao("PMC.AO_BacksideHe_Control_Mode"));
            Assert.Equal(0f, Ao("PMC.AO_MfcHe_SetPoint"));
        }

        [Fact]
        public void TheHeaterUnitMovesTheHeaterLiftEachStepAndFailsAStepWhoseLiftIsNotThereByItsEnd()
        {
            // Two 1 s steps: the heater lift to position 2, then to position 3, its position checked at each step's end.
            string name = "ht" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var recipe = JObject.Parse(RecipeUnity.CreateRecipe(JetChamber.JetPM2, RecipeType.Process, name, "admin"));
            var first = (JObject)recipe["Steps"][0];
            first["StepNo"] = 1;
            first["Time"] = 1;
            // Single requires the default recipe's step to hold exactly one HeaterUnit.
            var heater = (JObject)((JArray)first["LstUnit"]).Single(u => (string)u["UnitName"] == "HeaterUnit");
            heater["SuspectPosition"] = (int)Suspect.Position2;
            heater["ToleranceMode"] = (int)ToleranceMode.Null;
            // Cloned after position 2 was set; the clone is then changed to position 3.
            var second = (JObject)first.DeepClone();
            second["StepNo"] = 2;
            ((JArray)second["LstUnit"]).Single(u => (string)u["UnitName"] == "HeaterUnit")["SuspectPosition"] = (int)Suspect.Position3;
            ((JArray)recipe["Steps"]).Add(second);
            Assert.True(Singleton<RecipeFileManager>.Instance.SaveRecipe("PMA", "Process", name, recipe.ToString(), false, false));
            using var pumps = PmaPumpedDown();
            Singleton<WaferManager>.Instance.CreateWafer(ModuleName.PMA, 0, WaferStatus.Normal);
            Input("PMA.DI_GeneratorInterlock", true);
            // The lift at its origin, whatever position an earlier test left it at.
            Input("PMA.DI_HT_Lift_Origin", true);
            // All five position inputs off, so only the origin reads true.
            for (int i = 1; i <= 5; i++)
                Input($"PMA.DI_HT_Lift_Position{i}", false);
            DeviceLink.Get("COM13").Reply("A:100000\r\n");
            try
            {
                Do("PMA.PM_ExecuteRecipe", name, "w1", "Process");
                Becomes("PMA", "Process");
                // Step 1 commands position 2.
                Opens("PMA.DO_HT_Lift_Go_Position2");
                Input("PMA.DI_HT_Lift_Origin", false);
                Input("PMA.DI_HT_Lift_Position2", true);
                // Within 3 s, after step 1's 1 s, step 2 commands position 3 and drops the
                // position 2 output.
                Opens("PMA.DO_HT_Lift_Go_Position3", true, 3000);
                Assert.False(Output("PMA.DO_HT_Lift_Go_Position2"));
                Assert.Equal("Process", State("PMA"));
                // The lift never reports position 3.
                Becomes("PMA", "Error", 3000);
                var record = Db.Query("SELECT process_status FROM process_data WHERE recipe_name = @p0", name);
                // The failed run is recorded as Fail.
                Assert.Equal("Fail", record.Rows.Cast<System.Data.DataRow>().Single()[0]);
            }
            finally
            {
                Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.PMA, 0);
                Input("PMA.DI_GeneratorInterlock", false);
                Input("PMA.DI_HT_Lift_Position2", false);
                // Homing recovers from Error for later tests.
                Homed("PMA");
            }
        }

        [Fact]
        public void AStableStepWaitsForItsGasToComeIntoToleranceInsteadOfFailingOnIt()
        {
            // One stable step (timeout 10 s): gas 1 at 40 sccm, warning band 5, alarm band 10.
            string name = "st" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var recipe = JObject.Parse(RecipeUnity.CreateRecipe(JetChamber.JetPM2, RecipeType.Process, name, "admin"));
            var step = (JObject)recipe["Steps"][0];
            step["StepNo"] = 1;
            // For a stable step, the Time of 10 is its timeout.
            step["Type"] = (int)StepType.Stable;
            step["Time"] = 10;
            var units = (JArray)step["LstUnit"];
            units.Where(u => (string)u["UnitName"] == "HeaterUnit").ToList().ForEach(u => u.Remove());
            var gas = (JObject)units.Single(u => (string)u["UnitName"] == "GasUnit");
            gas["Gas1"] = 40;
            gas["Gas1WarningRange"] = 5;
            gas["Gas1AlarmRange"] = 10;
            // Tolerance is checked by value against the warning and alarm bands.
            gas["ToleranceMode"] = (int)ToleranceMode.Value;
            Assert.True(Singleton<RecipeFileManager>.Instance.SaveRecipe("PMA", "Process", name, recipe.ToString(), false, false));
            using var pumps = PmaPumpedDown();
            Singleton<WaferManager>.Instance.CreateWafer(ModuleName.PMA, 0, WaferStatus.Normal);
            Input("PMA.DI_GeneratorInterlock", true);
            // No flow yet.
            Input("PMA.AI_MfcGas1_Flow", 0f);
            DeviceLink.Get("COM13").Reply("A:100000\r\n");
            try
            {
                Do("PMA.PM_ExecuteRecipe", name, "w1", "Process");
                Becomes("PMA", "Process");
                Assert.True(Until(() => Ao("PMA.AO_MfcGas1_SetPoint") == 4f), $"{Ao("PMA.AO_MfcGas1_SetPoint")}");
                // No flow yet, far outside the alarm band: the step waits.
                Thread.Sleep(2500);
                Assert.Equal("Process", State("PMA"));
                // 40 sccm (4 % of scale) flows: stable, the step and the recipe end.
                Input("PMA.AI_MfcGas1_Flow", 4f);
                Becomes("PMA", "Idle", 4000);
                var record = Db.Query("SELECT process_status FROM process_data WHERE recipe_name = @p0", name);
                Assert.Equal("Success", record.Rows.Cast<System.Data.DataRow>().Single()[0]);
            }
            finally
            {
                Singleton<WaferManager>.Instance.DeleteWafer(ModuleName.PMA, 0);
                Input("PMA.DI_GeneratorInterlock", false);
                Input("PMA.AI_MfcGas1_Flow", 0f);
                // Homed only from Error; in other states the chamber is left as it is.
                if (State("PMA") == "Error")
                    Homed("PMA");
            }
        }

        [Fact]
        public void LeakCheckPumpsHoldsAndWritesItsRateToTheLeakCheckRecord()
        {
            Homed("PMA");
            Input("PMA.DI_TopLid_Closed", true);
            using var pumps = PmaPumpsRunning();
            Assert.True(Until(() => Flag("PMA.TurboPumpIsRunning")));
            // The process pressure is the pendulum valve's reading: "P:" in millionths of its full range 1000.
            var valve = DeviceLink.Get("COM13");
            // 50000 millionths of 1000 is 50, well above base pressure, so the routine first
            // pumps.
            valve.Reply("P:50000\r\n");
            string count = "SELECT count(*) FROM leak_check_data WHERE module_name = @p0";
            // Counted first, so the +1 check holds whatever earlier runs stored.
            long before = Convert.ToInt64(Db.Query(count, "PMA").Rows[0][0]);

            // Pump 1 s, hold 1 s, limit 10 per minute.
            Do("PMA.PM_LeakCheck", 1, 1, 10.0);
            Becomes("PMA", "LeakChecking");
            Thread.Sleep(300);
            Assert.Equal("Pump To BasePressure", DATA.Poll("PMA.LeakCheck.Step"));
            // 0.5 reaches base pressure and starts the hold.
            valve.Reply("P:500\r\n");
            Assert.True(Until(() => Equals(DATA.Poll("PMA.LeakCheck.Step"), "Leak Check"), 4000), $"{DATA.Poll("PMA.LeakCheck.Step")}");
            // The pressure at the end of the hold is 0.6.
            valve.Reply("P:600\r\n");
            Becomes("PMA", "Idle", 4000);

            Assert.Equal(before + 1, Convert.ToInt64(Db.Query(count, "PMA").Rows[0][0]));
            var row = Db.Query("SELECT result, start_pressure, stop_pressure, leak_rate FROM leak_check_data WHERE module_name = @p0 ORDER BY operate_time DESC LIMIT 1", "PMA").Rows[0];
            Assert.Equal("Success", row[0]);
            Assert.Equal(0.5, Convert.ToDouble(row[1]), 5);
            Assert.Equal(0.6, Convert.ToDouble(row[2]), 5);
            // Trace: start 0.5 and stop 0.6 over the 1 s hold is 0.1 per second, 6.0 per minute,
            // under the limit of 10.
            Assert.Equal(6.0, Convert.ToDouble(row[3]), 3);
        }
    }
}
