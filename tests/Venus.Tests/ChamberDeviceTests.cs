/*
 * Boots the RT and checks, through xUnit facts, that each chamber module holds the expected device
 * classes and that each device's driver writes the expected commands and turns typed replies into
 * data, interlock decisions and alarms. A test usually clears a device link with Fresh, issues an
 * operation with OP.DoOperation or sets PLC inputs with Input, and then waits with Sees for the
 * written text or with Becomes for a DATA value. Answering and Alarms hook into link writes and
 * EventManager events only while they are alive. The RT, the links and the PLC variables are
 * shared by every test, so several tests restore inputs and device states before they end.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Venus_RT.Devices;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The chambers DeviceManager.Initialize builds from the shipped Kepler2200 configuration (PMA
    /// JetPM2, PMB JetPM3, PMC JetPM1) and their serial devices, driven through the operator
    /// operations, the PLC stand-in and the device links. Device Monitor runs on the DeviceEntity
    /// thread that RtBoot starts.
    /// </summary>
    public class ChamberDeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each [Fact], so RtBoot.Start runs before
        /// every test.
        /// </summary>
        public ChamberDeviceTests() => RtBoot.Start();

        /// <summary>
        /// The PLC variables that Input writes and the tests read back, such as the wall heater
        /// setpoint and DO_TurboPumpingValve.
        /// </summary>
        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;

        /// <summary>
        /// Polls the condition every 20 ms until it holds or ms milliseconds have passed, then
        /// returns one last evaluation. A condition that turns true right at the deadline still
        /// passes. With the default 2000 ms a condition that stays false is checked about 100
        /// times.
        /// </summary>
        private static bool Until(Func<bool> ok, int ms = 2000)
        {
            var watch = Stopwatch.StartNew();
            while (!ok() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return ok();
        }

        /// <summary>
        /// Makes carriage returns and line feeds visible in assertion messages, so "AA90\r" prints
        /// as AA90\r.
        /// </summary>
        private static string Show(string text) => text.Replace("\r", "\\r").Replace("\n", "\\n");

        /// <summary>The link of the port, with what was written so far dropped.</summary>
        private static DeviceLink Fresh(string port)
        {
            // Clearing first means a later Sees matches only writes made after this call. Until
            // then the link holds whatever earlier polls and tests wrote.
            DeviceLink.Get(port).ClearWritten();
            return DeviceLink.Get(port);
        }

        /// <summary>
        /// Substring match on everything written since the last clear, so Sees checks that a text
        /// appeared but not its order relative to other writes.
        /// </summary>
        private static void Sees(DeviceLink link, string text, int ms = 2000) =>
            Assert.True(Until(() => link.WrittenText.Contains(text), ms), $"{link.Address} did not get {Show(text)}: {Show(link.WrittenText)}");

        /// <summary>
        /// Polls DATA until the predicate accepts the value. The failure message polls once more,
        /// so it shows the value at the moment of failure.
        /// </summary>
        private static void Becomes(string name, Func<object, bool> ok, int ms = 2000) =>
            Assert.True(Until(() => ok(DATA.Poll(name)), ms), $"{name} is {DATA.Poll(name)}");

        /// <summary>
        /// Uses object.Equals, so the boxed type must match as well: 27000f passes only if the data
        /// is a float, 1498 only if it is an int.
        /// </summary>
        private static void Becomes(string name, object value, int ms = 2000) => Becomes(name, v => Equals(v, value), ms);

        /// <summary>
        /// SetVariable returns false for a name the PLC does not hold, so a misspelled point fails
        /// the test here rather than passing silently.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        /// <summary>The chamber device and its other devices, each of its class.</summary>
        private static void Built(string module, Type chamber, params (string, Type)[] devices)
        {
            // Assert.IsType requires the exact class, so a subclass of the expected device type
            // fails.
            Assert.IsType(chamber, DEVICE.GetDevice<IDevice>(module));
            foreach (var (name, type) in devices)
                Assert.IsType(type, DEVICE.GetDevice<IDevice>($"{module}.{name}"));
        }

        /// <summary>An Adixen status frame: pump and valve status bytes, then speed and the other fields.</summary>
        private static string AdixenStatus(int pump, int valve, int speed)
        {
            string fields = $"{speed},0,0,0,0,0,0,0,25";
            while (fields.Length < 70)
                fields += ",0";
            // Pump and valve bytes go in as raw chars after "#000,0". With speed 27000 the fields
            // start at 22 characters ("27000", seven ",0", ",25"), and 24 more ",0" bring them to
            // 70. With speed 0 they start at 18 and get 26.
            return "#000,0" + (char)pump + (char)valve + "," + fields + "\r";
        }

        /// <summary>While it lives, the device answers each write on the link (on the writer's thread).</summary>
        private sealed class Answering : IDisposable
        {
            private readonly DeviceLink _link;
            private readonly Action<DeviceLink, byte[]> _answer;

            public Answering(DeviceLink link, Action<DeviceLink, byte[]> answer)
            {
                (_link, _answer) = (link, answer);
                // The handler runs inside the link's DataWritten event, so a reply it gives
                // arrives before the driver's write call returns.
                link.DataWritten += answer;
            }

            /// <summary>
            /// Unsubscribing stops the answers, so writes in later steps and tests go unanswered
            /// again.
            /// </summary>
            public void Dispose() => _link.DataWritten -= _answer;
        }

        /// <summary>
        /// Casts the polled DeviceData to AITRfData, so an RF predicate can read IsRfOn and the
        /// powers directly.
        /// </summary>
        private static Func<object, bool> Rf(Func<AITRfData, bool> ok) => v => ok((AITRfData)v);

        /// <summary>Collects the alarm-level events raised while it lives.</summary>
        private sealed class Alarms : IDisposable
        {
            private readonly ConcurrentQueue<EventItem> _seen = new ConcurrentQueue<EventItem>();

            /// <summary>
            /// The method group _seen.Enqueue is a delegate equal to the one removed in Dispose
            /// (same target and method), so the unsubscription finds it.
            /// </summary>
            public Alarms() => Singleton<EventManager>.Instance.FireEvent += _seen.Enqueue;

            public void Dispose() => Singleton<EventManager>.Instance.FireEvent -= _seen.Enqueue;

            /// <summary>
            /// Matches events at Alarm level or above from one source whose description contains
            /// the text. Events seen before this Alarms was created are not included, so it must
            /// exist before the reply that should raise the alarm. The failure message lists every
            /// collected event.
            /// </summary>
            public void Expect(string source, string text, int ms = 2000) =>
                Assert.True(Until(() => _seen.Any(e => e.Level >= EventLevel.Alarm && e.Source == source && e.Description.Contains(text)), ms),
                    $"no alarm of {source} with '{text}': " + string.Join(" | ", _seen.Select(e => $"{e.Source} {e.Description}")));
        }

        [Fact]
        public void JetPM1OnPmcIsBuiltAndItsChamberDrivesIoAndChillerInOrder()
        {
            Built("PMC", typeof(JetKepler2300PM), ("TMP", typeof(AdixenTurboPump)), ("Dry_Pump", typeof(SkyPump)),
                ("InnerChiller", typeof(SMCChiller)), ("OuterChiller", typeof(AIRSYSChiller)), ("TopChiller", typeof(SMCShareChiller)),
                ("Rf", typeof(AdTecGenerator)), ("RF", typeof(CometRF)), ("Match", typeof(AdTecMatch)), ("BiasMatch", typeof(AdTecMatch)),
                ("PENDULUM_VALVE", typeof(PendulumValve)), ("WallHeater", typeof(IoHeater)));

            // I/O from IoMap_PMC: the wall heater setpoint goes to the PLC, its reading comes back.
            Assert.True(OP.DoOperation("PMC.WallChiller", "45"));
            // The setpoint reaches the PLC asynchronously, so the test polls for it. The boxed
            // value must be the float 45f for Equals to hold.
            Assert.True(Until(() => Equals(Plc.GetVariable("PMC.AO_WallHeater_SetPoint"), 45f)));
            Input("PMC.AI_WallHeater_Temp", 41.5f);
            // Compared as a double so the check does not depend on the boxed type. 41.5 is exactly
            // representable as a float, so == is exact here.
            Becomes("PMC.WallHeater.Temperature", v => Convert.ToDouble(v) == 41.5);

            // The pendulum valve's position as the chamber reads it.
            DeviceLink.Get("COM33").Reply("A:1234\r\n");
            Becomes("PMC.GetPVPosition", 12.34f);

            // HeatChiller sends the setpoint, and the on command only a second later.
            var chiller = Fresh("COM38");
            var watch = Stopwatch.StartNew();
            Assert.True(OP.DoOperation("PMC.HeatChiller", "OuterChiller", 25f, 0f));
            Sees(chiller, "AAB000FA\r");
            // Checked right after the setpoint is seen, before the delay can have passed, so the
            // on command must not be out yet.
            Assert.DoesNotContain("AA90\r", chiller.WrittenText);
            Sees(chiller, "AA90\r", 3000);
            // 950 rather than 1000 ms leaves 50 ms of slack for timer and polling granularity.
            Assert.True(watch.ElapsedMilliseconds >= 950, $"on command after {watch.ElapsedMilliseconds} ms");
        }

        [Fact]
        public void JetPM2OnPmaGatesSourceRfOnItsInterlockInputs()
        {
            Built("PMA", typeof(JetKepler2200APM), ("TURBOPUMP", typeof(ShimTurboPump)), ("Dry_Pump", typeof(SkyPump)),
                ("Rf", typeof(AdTecGenerator)), ("Match", typeof(AdTecMatch)), ("PENDULUM_VALVE", typeof(PendulumValve)));

            // The link is cleared while the interlock inputs are still at their previous values,
            // so nothing written before this test can match.
            var rf = Fresh("COM15");
            Input("PMA.DI_GeneratorInterlock", false);
            Input("PMA.DI_TOPShieldCoverClosedAlarm", true);
            // Refused: the power setpoint that follows goes out with no on command before it.
            Assert.True(OP.DoOperation("PMA.SetSRf", 300f, true));
            Sees(rf, "0300 W\r");
            Assert.DoesNotContain("G\r", rf.WrittenText);
            // Without this clear the "0300 W" from the refused attempt would already satisfy the
            // Sees on the next line.
            rf.ClearWritten();

            Input("PMA.DI_GeneratorInterlock", true);
            Assert.True(OP.DoOperation("PMA.SetSRf", 300f, true));
            // Sees checks G and the power separately, so their relative order is not asserted.
            Sees(rf, "G\r");
            Sees(rf, "0300 W\r");

            Assert.True(OP.DoOperation("PMA.SetSRf", 0f, false));
            Sees(rf, "S\r");
            // Restores both interlock inputs to false, since the PLC variables persist into later
            // tests.
            Input("PMA.DI_GeneratorInterlock", false);
            Input("PMA.DI_TOPShieldCoverClosedAlarm", false);
        }

        [Fact]
        public void JetPM3OnPmbOpensThePendulumValveOnlyWithTurboAtSpeedAndIsoValveOpen()
        {
            Built("PMB", typeof(JetKepler2200BPM), ("TMP", typeof(AdixenTurboPump)), ("PUMP", typeof(EdwardsPump)), ("Rf", typeof(MegaRF)),
                ("Match", typeof(RevtechMatch)), ("RFBox", typeof(RevtechMatch)), ("PENDULUM_VALVE", typeof(PendulumValve)));

            var valve = Fresh("COM23");
            // Speed 27000 with these status bytes is what the driver reports as at speed, so only
            // the iso valve blocks the setpoint below.
            DeviceLink.Get("COM22").Reply(AdixenStatus(0x02, 0x40, 27000));
            Becomes("PMB.IsTurboPumpAtSpeed", true);
            using var alarms = new Alarms();
            Assert.True(OP.DoOperation("PMB.ControlValve", "TurboPumpingValve", false));
            Assert.True(OP.DoOperation("PMB.SetPVPressure", 100f));
            // The alarm text is matched as the chamber writes it, including its casing.
            alarms.Expect("PMB", "TurboPumpingvalve is not open");
            // Checks that the refused setpoint left no "S:" command on the valve's link.
            Assert.DoesNotContain("S:", valve.WrittenText);

            Assert.True(OP.DoOperation("PMB.ControlValve", "TurboPumpingValve", true));
            // Waits until the open command has reached the PLC output before the second
            // SetPVPressure, so that call sees the valve open.
            Assert.True(Until(() => Equals(Plc.GetVariable("PMB.DO_TurboPumpingValve"), true)));
            Assert.True(OP.DoOperation("PMB.SetPVPressure", 100f));
            Sees(valve, "S:00100000\r\n");

            // Closes the valve and gives a stopped-pump status so later tests on PMB start from
            // that state.
            Assert.True(OP.DoOperation("PMB.ControlValve", "TurboPumpingValve", false));
            DeviceLink.Get("COM22").Reply(AdixenStatus(0, 0, 0));
        }

        [Fact]
        public void SkyDryPumpSwitchesOffAndReportsRunStateAndFaultBits()
        {
            var pump = Fresh("COM31");
            Assert.True(OP.DoOperation("PMC.ClosePump"));
            Sees(pump, "@00CON_FDP_OFF\r");

            // "@00RUN_PARA", fixed-width values, then error byte 1, error byte 2, run status (bit 6:
            // dry pump on), a spare byte and error byte 3.
            const string values = "@00RUN_PARA123405607809010000123";
            // Created before the fault reply, so the alarm that reply raises is collected.
            using var alarms = new Alarms();
            pump.Reply(values + "\x02\x00\x40\x00\x00" + "0\r\n");
            Becomes("PMC.Dry_Pump.IsRunning", true);
            Becomes("PMC.PumpIsRunning", true);
            // The source is the chamber module PMC, not the pump device, and the text is matched
            // by substring against the driver's description.
            alarms.Expect("PMC", "急停");
            // All status bytes zero clears the run bit, and IsRunning follows it back to false.
            pump.Reply(values + "\x00\x00\x00\x00\x00" + "0\r\n");
            Becomes("PMC.Dry_Pump.IsRunning", false);
        }

        [Fact]
        public void EdwardsDryPumpSwitchesOffAndReportsItsStateAndAlarmsFromPolls()
        {
            var pump = Fresh("COM21");
            Assert.True(OP.DoOperation("PMB.ClosePump"));
            Sees(pump, "!P2\r");

            // The pump answers each poll as it is written: running, and an alarm (parameter 11,
            // priority 3, high alarm, EMS bit).
            using var alarms = new Alarms();
            // The handler decodes each write with the link's TextEncoding and answers only the two
            // poll commands. Any other write goes unanswered.
            using var answering = new Answering(pump, (link, data) =>
            {
                string asked = DeviceLink.TextEncoding.GetString(data);
                if (asked == "?P\r")
                    link.Reply("4,1\r\n");
                else if (asked == "?I\r")
                    link.Reply("1;11,3,12,4096\r\n");
            });
            // Up to 12 s because the state only arrives when the driver next writes a poll for the
            // handler to answer.
            Becomes("PMB.PUMP.IsRunning", true, 12000);
            alarms.Expect("PMB", "Parameter:Dry Pump Control", 12000);
        }

        [Fact]
        public void AdixenTurboPumpStopsAndReportsStatusSpeedAndErrorReplies()
        {
            var pump = Fresh("COM32");
            Assert.True(OP.DoOperation("PMC.CloseTurboPump"));
            // Allows 4 s before the stop command appears.
            Sees(pump, "#000TMPOFF\r", 4000);

            pump.Reply(AdixenStatus(0x02, 0x40, 27000));
            Becomes("PMC.TurboPumpIsRunning", true);
            Becomes("PMC.IsTurboPumpAtSpeed", true);
            Becomes("PMC.TurboPumpRotationalSpeed", 27000f);

            using var alarms = new Alarms();
            // A reply in the error form is reported as a chamber alarm, not ignored.
            pump.Reply("#000,Err1\r");
            alarms.Expect("PMC", "communication error: command error");
            // A zero status returns the pump to stopped for the tests that share COM32.
            pump.Reply(AdixenStatus(0, 0, 0));
            Becomes("PMC.TurboPumpIsRunning", false);
        }

        [Fact]
        public void ShimTurboPumpStopsAndLosesAtSpeedWhenRepliesStop()
        {
            var pump = Fresh("COM12");
            Assert.True(OP.DoOperation("PMA.CloseTurboPump"));
            Sees(pump, "MJ01RP9A\r");

            // Both replies must arrive: the speed reply sets the speed and the normal-status reply
            // sets running and at speed.
            pump.Reply("MJ01PA032700\r");
            pump.Reply("MJ01NN\r");
            Becomes("PMA.TurboPumpRotationalSpeed", 27000f);
            Becomes("PMA.TurboPumpIsRunning", true);
            Becomes("PMA.IsTurboPumpAtSpeed", true);
            // No "normal" reply for 2 s: no longer at speed.
            Becomes("PMA.IsTurboPumpAtSpeed", false, 4000);

            // The stop reply clears running, which the test checks.
            pump.Reply("MJ01NS\r");
            Becomes("PMA.TurboPumpIsRunning", false);
        }

        [Fact]
        public void SmcChillerSwitchesAndReportsRunningAlarmsAndBadFrames()
        {
            var chiller = Fresh("COM37");
            Assert.True(OP.DoOperation("PMC.OnOffChiller", "InnerChiller", false));
            Sees(chiller, ":0106000C0000ED\r\n");

            using var alarms = new Alarms();
            // 25.0 °C, status word bit 0 (running), alarm word 1 bit 0 (low level in tank).
            chiller.Reply(":01031600FA0000000000000001000100000000000000000000EA\r\n");
            Becomes("PMC.InnerChiller.IsRunning", true);
            Becomes("PMC.InnerChiller.IsError", true);
            alarms.Expect("PMC", "Low level in tank");
            // Polling goes on while the alarm holds the chiller in error.
            Thread.Sleep(1000);
            // A fresh link, so the Sees below only passes on a poll written after the alarm.
            chiller = Fresh("COM37");
            Sees(chiller, ":01030000000BF1\r\n");
            // Differs from the frame above by one status bit but keeps its LRC 0xEA. The correct
            // value would be 0xEB, so the driver reports an LRC error.
            chiller.Reply(":01031600FA0000000000000001000000000000000000000000EA\r\n");
            alarms.Expect("PMC", "LRC check error");
            // All status words zero, with a correct LRC of 0xEC (sum 0x114, low byte 0x14).
            chiller.Reply(":01031600FA0000000000000000000000000000000000000000EC\r\n");
            Becomes("PMC.InnerChiller.IsError", false);
            Becomes("PMC.InnerChiller.IsRunning", false);
        }

        [Fact]
        public void AirsysChillerSwitchesAndReportsStatusFaultsAndWrongReplies()
        {
            var chiller = Fresh("COM38");
            Assert.True(OP.DoOperation("PMC.OnOffChiller", "OuterChiller", false));
            Sees(chiller, "AA91\r");

            chiller.Reply("AA420010\r");
            Becomes("PMC.OuterChiller.DeviceData", v => ((AITChillerData)v).IsPowerOn);
            using var alarms = new Alarms();
            chiller.Reply("AA420810\r");
            alarms.Expect("PMC", "Water Leak Fault");
            chiller.Reply("ZZ\r");
            alarms.Expect("PMC", "wrong message:ZZ");
            chiller.Reply("AA420000\r");
            Becomes("PMC.OuterChiller.DeviceData", v => !((AITChillerData)v).IsPowerOn);

            // A set point below zero goes out as four hex digits of its 16-bit value.
            Assert.True(OP.DoOperation("PMC.HeatChiller", "OuterChiller", -20f, 0f));
            // -20 is sent as −200, whose 16-bit two's complement is 0xFF38. The same rule gives
            // 250, or 00FA, for the 25 sent earlier on COM38.
            Sees(chiller, "AAB0FF38\r");
        }

        [Fact]
        public void SharedSmcChillerTakesItsStateFromRepliesToItsAddressOnly()
        {
            // No operation reaches it (JetKepler2300PM takes only CommunicationType 1 chillers); it
            // polls address 01 each second, and a poll left unanswered does not hold the next back.
            // Each poll is then answered (running).
            const string running = ":01031600FA0000000000000001000000000000000000000000EB\r\n";
            var port = Fresh("COM39");
            // Seeing the poll, clearing, and seeing it again shows polling continues while no
            // reply arrives.
            Sees(port, ":01030000000BF1\r\n", 3000);
            port.ClearWritten();
            Sees(port, ":01030000000BF1\r\n", 3000);
            // The running frame's LRC checks out: 01+03+16+FA+01 is 0x115, giving 0xEB.
            using (new Answering(port, (link, data) =>
            {
                if (DeviceLink.TextEncoding.GetString(data) == ":01030000000BF1\r\n")
                    link.Reply(running);
            }))
            {
                // The using block ends here, so COM39 polls go unanswered for the rest of the
                // test.
                Becomes("PMC.TopChiller.IsRunning", true, 3000);
            }
            using var alarms = new Alarms();
            // Same payload but address 02. The alarm is raised with source System, not PMC.
            port.Reply(":02031600FA0000000000000001000000000000000000000000EA\r\n");
            alarms.Expect("System", "address => 02 not in Dictionary");
        }

        [Fact]
        public void AdTecGeneratorSendsPowerAndOnReadsStatusAndIsSwitchedOffWithoutChamberInterlock()
        {
            var rf = Fresh("COM36");
            Assert.True(OP.DoOperation("PMC.Rf.SetPower", 150));
            // The on/off argument is passed as the string "true", as an operator operation might
            // give it.
            Assert.True(OP.DoOperation("PMC.Rf.SetPowerOnOff", "true"));
            Sees(rf, "0150 W\r");
            Sees(rf, "G\r");

            rf.Reply("1010000 00150 00150 00005 00000\r\r");
            // The reply's power fields are read as forward 150 and reflected 5, as the predicate
            // expects.
            Becomes("PMC.Rf.DeviceData", Rf(d => d.IsRfOn && d.ForwardPower == 150 && d.ReflectPower == 5));
            // The chamber's RF interlock is off (JetKepler2300PM), so Monitor switches RF off.
            Sees(rf, "S\r", 3000);

            using var alarms = new Alarms();
            rf.Reply("1010009 00150 00150 00005 00000\r\r");
            alarms.Expect("PMC", "Source Generator Fwd Power Over");
            // An all-zero status turns IsRfOn off again for later tests.
            rf.Reply("1000000 00000 00000 00000 00000\r\r");
            Becomes("PMC.Rf.DeviceData", Rf(d => !d.IsRfOn));
        }

        [Fact]
        public void MegaRfSendsCrcFramesAndReportsForwardPowerOrATurnOnFailure()
        {
            var rf = Fresh("COM25");
            Input("PMB.DI_GeneratorInterlock", true);
            Input("PMB.DI_TOPShieldCoverClosedAlarm", true);
            // The finally clears both interlock inputs even when an assertion fails, since PMB's
            // source RF checks them in later tests.
            try
            {
                // The inner using disposes this Alarms once the turn-on failure has been seen,
                // before the replies below.
                using (var alarms = new Alarms())
                {
                    Assert.True(OP.DoOperation("PMB.SetSRf", 200f, true));
                    // The exact frames written are compared byte for byte with the frames the
                    // driver builds for this setpoint.
                    Sees(rf, "\x5A\xA6\x00\xFF\x02\x08\x00\x04\x00\x00\x00\x01\x0E\x53\xD7\x0E");
                    Sees(rf, "\x5A\xA6\x00\xFF\x02\x1C\x00\x04\x00\x00\x07\xD0\x23\x57\x1B\x56");
                    // No forward power reported within RFTurnOnTimeout (5 s).
                    alarms.Expect("PMB", "Rf Turn On Failed", 8000);
                }

                rf.Reply("\x5A\xA6\x80\x7F\x05\x08\x00\x04\x00\x00\x07\xD0\x00\x00\x00\x00");
                rf.Reply("\x5A\xA6\x80\x7F\x05\x10\x00\x04\x00\x00\x00\x32\x00\x00\x00\x00");
                // The test expects these two replies to give forward power 200 and reflected power
                // 5.
                Becomes("PMB.Rf.DeviceData", Rf(d => d.IsRfOn && d.ForwardPower == 200 && d.ReflectPower == 5));

                Assert.True(OP.DoOperation("PMB.SetSRf", 0f, false));
                Sees(rf, "\x5A\xA6\x00\xFF\x02\x08\x00\x04\x00\x00\x00\x00\x79\x54\xE7\x98");
                rf.Reply("\x5A\xA6\x80\x7F\x05\x08\x00\x04\x00\x00\x00\x00\x00\x00\x00\x00");
                Becomes("PMB.Rf.DeviceData", Rf(d => !d.IsRfOn));
            }
            finally
            {
                Input("PMB.DI_GeneratorInterlock", false);
                Input("PMB.DI_TOPShieldCoverClosedAlarm", false);
            }
        }

        [Fact]
        public void CometBiasRfSendsPowerReadsItsRegistersAndReportsRefusedRequests()
        {
            var rf = Fresh("127.0.0.1:5036");
            using var alarms = new Alarms();
            // RF on is refused by the chamber (JetKepler2300PM: lid not closed).
            Assert.True(OP.DoOperation("PMC.RF.RfOn", "true"));
            alarms.Expect("PMC", "Cannot Power ON ACDriver as PM Lid is Open");

            Assert.True(OP.DoOperation("PMC.RF.SetPower", 300));
            var power = new byte[] { 0x00, 0x08, 0x0A, 0x42, 0x04, 0xB6, 0x00, 0x04, 0x93, 0xE0 };
            // Each 14-byte write is compared from byte 4 on, so the first four bytes, where the
            // transaction number sits, may vary between writes.
            Assert.True(Until(() => rf.Written.Any(w => w.Length == 14 && w.Skip(4).SequenceEqual(power))));
            // Rules out a 14-byte write with bytes 0x42, 0x03, 0xE9 at offsets 7 to 9 and 1 as its
            // last byte.
            Assert.DoesNotContain(rf.Written, w => w.Length == 14 && w[7] == 0x42 && w[8] == 0x03 && w[9] == 0xE9 && w[13] == 1);

            // The generator answers its reads (same transaction number): state 2 (RF on), forward
            // power 300 W, C1 45.5; a read of the reflected power is refused (exception code 2).
            using var answering = new Answering(rf, (link, q) =>
            {
                // Only 12-byte requests with function 0x41 at offset 7 are treated as register
                // reads. The register number is the big-endian pair at offsets 8 and 9, and any
                // other write gives 0, which matches no case below.
                int register = q.Length == 12 && q[7] == 0x41 ? q[8] << 8 | q[9] : 0;
                // The test expects the driver to read 300000 as 300 W and 455 as 45.5, so both are
                // scaled down in the driver. -1 marks a register this handler leaves unanswered.
                int value = register == 8000 ? 2 : register == 8021 ? 300000 : register == 9203 ? 455 : -1;
                // The reply copies the request's transaction bytes. 0xC1 is function 0x41 with its
                // high bit set, the form of an exception reply, followed by exception code 2.
                if (register == 8022)
                    link.Reply(new byte[] { q[0], q[1], 0, 0, 0, 3, 0x0A, 0xC1, 0x02 });
                else if (value >= 0)
                    link.Reply(new byte[] { q[0], q[1], 0, 0, 0, 7, 0x0A, 0x41, 4, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
            });
            // Up to 4 s because the values arrive only as the driver polls each register.
            Becomes("PMC.RF.DeviceData", Rf(d => d.IsRfOn && d.ForwardPower == 300 && d.MatchPositionC1 == 45.5f), 4000);
            alarms.Expect("PMC", "invalid request, Command Number is 8022, Exception Code is 0x2", 4000);
        }

        [Fact]
        public void AdTecMatchMovesInManualModeAndReportsPositionsModeAndEmptyReplies()
        {
            var match = Fresh("COM34");
            // Positions are passed as doubles, unlike the float setpoints of the chamber
            // operations.
            Assert.True(OP.DoOperation("PMC.Match.SET_MATCH_POSITION_C1C2", 25.5, 40.0));
            Sees(match, "P0\r");
            // In this order, between the polls (R46, R47, $APRR, S3).
            Assert.Contains("M\r|$APGR0FF190\r|P0\r", string.Join("|", match.WrittenMessages.Where(m => !m.StartsWith("R4") && m != "$APRR\r" && m != "S3\r")));

            match.Reply("$APRR0FF190\r");
            // Compared within 0.01, since the positions come back from a hex reply.
            Becomes("PMC.Match.C1", v => Math.Abs(Convert.ToDouble(v) - 25.5) < 0.01);
            Becomes("PMC.Match.C2", v => Math.Abs(Convert.ToDouble(v) - 40.0) < 0.01);
            match.Reply("S3  80" + new string('0', 35) + "000064\r");
            Becomes("PMC.Match.WorkMode", "MANUAL");

            using var alarms = new Alarms();
            match.Reply("\r");
            // An empty reply, only a carriage return, raises the chamber alarm whose text is
            // matched here.
            alarms.Expect("PMC", "收到 Match 数据为空");
        }

        [Fact]
        public void RevtechMatchMovesInManualModeAndReportsFetchedStateAndLinkErrors()
        {
            var match = Fresh("127.0.0.1:5024");
            Assert.True(OP.DoOperation("PMB.Match.SetMatchPosition", 30.0, 40.0));
            // The three commands are matched as one substring, so they must be written in this
            // order with nothing between them.
            Sees(match, "MATCH:MODE MANUAL\nMATCH:POS:C1 30\nMATCH:POS:C2 40\n");

            // C2 comes before C1 in the reply, and the test expects 30.5 for C1 and 40.5 for C2.
            match.Reply("MANUAL,0,0,0,0,0,0,40.5,30.5,0,0,0,120,-15\n");
            Becomes("PMB.Match.C1", 30.5f);
            Becomes("PMB.Match.C2", 40.5f);
            Becomes("PMB.Match.Vpp", 120f);
            Becomes("PMB.Match.DCBias", -15f);
            Becomes("PMB.Match.WorkMode", "MANUAL");

            // The RF box (serial) scales C1 by its A/K parameters and keeps it within 0..100.
            DeviceLink.Get("COM26").Reply("AUTO,0,0,0,0,0,0,12,130,0,0,0,1,2\n");
            Becomes("PMB.RFBox.C1", 100f);

            using var alarms = new Alarms();
            // RaiseError reports a link error on this link, which the chamber turns into an alarm
            // with the error text appended.
            match.RaiseError("line down");
            alarms.Expect("PMB", "Match Error line down");
        }

        [Fact]
        public void EscSupplySetsItsVoltageAndOutputAndReportsStatusVoltageAndLinkErrors()
        {
            var esc = Fresh("COM40");
            Assert.True(OP.DoOperation("PMC.SetESCHV", 1500));
            Sees(esc, "SV1500\r");
            Assert.True(OP.DoOperation("PMC.SetESCHVIsOn", false));
            // Turning the output off writes a zero voltage and then DV, matched as one substring,
            // so in this order.
            Sees(esc, "SV0000\rDV\r");

            using var alarms = new Alarms();
            esc.Reply("SB\r0005>");
            esc.Reply("RV\rV=1498>");
            // The AITHVData type is written in full because its namespace is not imported at the
            // top of the file.
            Becomes("PMC.ESC5_HV.DeviceData", v => ((MECF.Framework.Common.CommonData.DeviceData.AITHVData)v).IsOn);
            // The output voltage must be a boxed int 1498 for Equals to hold.
            Becomes("PMC.ESC5_HV.OutputVoltage", 1498);
            esc.RaiseError("line down");
            alarms.Expect("PMC", "Electrostatic Voltage Source error");
        }

        [Fact]
        public void PendulumValveFollowsTurboInterlockAndReportsPressureStateAndDeviceErrors()
        {
            var valve = Fresh("COM33");
            var turbo = DeviceLink.Get("COM32");
            using (var alarms = new Alarms())
            {
                // Sets the turbo to stopped so the first setpoint is refused for speed.
                turbo.Reply(AdixenStatus(0, 0, 0));
                Becomes("PMC.IsTurboPumpAtSpeed", false);
                Assert.True(OP.DoOperation("PMC.SetPVPressure", 100f));
                alarms.Expect("PMC", "Turbo Pump not at speed");
                Assert.DoesNotContain("S:", valve.WrittenText);

                // Pump byte 0 with valve byte 0x40 and speed 27000 is enough for at speed, as the
                // next line checks.
                turbo.Reply(AdixenStatus(0, 0x40, 27000));
                Becomes("PMC.IsTurboPumpAtSpeed", true);
                Assert.True(OP.DoOperation("PMC.SetPVPressure", 100f));
                Sees(valve, "S:00100000\r\n");

                valve.Reply("P:00250000\r\n");
                Becomes("PMC.PENDULUM_VALVE.Pressure", 250f);
                valve.Reply("i:3004000000\r\n");
                Becomes("PMC.PENDULUM_VALVE.IsOpen", true);

                valve.Reply("E:000020\r\n");
                alarms.Expect("PMC", "VAT Pendulum Valve device error: Unknown command");

                // A device status in error refuses the next setpoint.
                valve.Reply("i:300E000000\r\n");
                alarms.Expect("PMC", "Device Status error:0E000000");
                // Cleared so the check below sees only what the refused position command might
                // write.
                valve.ClearWritten();
                // The operation name is used as the chamber registers it.
                Assert.True(OP.DoOperation("PMC.SetPVPostion", 45.5f));
                alarms.Expect("PMC", "PendulumValve is error status");
                Assert.DoesNotContain("R:", valve.WrittenText);
            }
            // After the Alarms block, a status with the valve closed and a stopped turbo return
            // PMC to its starting state for later tests.
            valve.Reply("i:3003000000\r\n");
            Becomes("PMC.PENDULUM_VALVE.IsOpen", false);
            turbo.Reply(AdixenStatus(0, 0, 0));
        }
    }
}
