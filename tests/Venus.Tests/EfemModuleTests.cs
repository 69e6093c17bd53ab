/*
 * Starts the EFEM entity's and the load port module's jobs through operator operations named by
 * module and EfemOperation. It plays the EFEM controller by waiting for each command on the EFEM's
 * device link and replying to it. Results are read back through the FSM states DATA publishes for
 * EFEM and LoadPort1, alarms through EventManager, and log lines through the log file. Home brings
 * the EFEM to Idle and empties the written buffer, and most tests call it first. Settings changed
 * for a test are scoped with using, and wafers are cleared in finally, because the RT's singletons
 * carry over into later tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using Venus_Core;
using Venus_RT.Modules;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The EFEM entity's and the load port modules' own jobs, as the operator starts them, with
    /// the EFEM controller's replies given to its socket link: station homes, the aligner's wafer
    /// place, goto / grip / lift, abort, online, and the error and recovery paths.
    /// </summary>
    public class EfemModuleTests
    {
        private static DeviceLink Link => DeviceLink.Get(SC.GetStringValue("EFEM.IPAddress"));
        private static WaferManager Wafers => Singleton<WaferManager>.Instance;
        private static EfemEntity Efem => Singleton<RouteManager>.Instance.EFEM;
        /// <summary>
        /// Operations are addressed by these module names followed by the operation.
        /// </summary>
        private static readonly string Robot = ModuleName.Robot.ToString();
        private static readonly string Port = ModuleName.LoadPort1.ToString();

        public EfemModuleTests()
        {
            RtBoot.Start();
        }

        /// <summary>
        /// Robot homes as ROB and Aligner1 as ALIGN3, each entering its own Initing state first.
        /// </summary>
        [Theory]
        [InlineData(ModuleName.Robot, "ROB", "InitingRB")]
        [InlineData(ModuleName.Aligner1, "ALIGN3", "InitingAL")]
        public void AStationHomeRunsItsHomeAndAxisSearch(ModuleName station, string code, string state)
        {
            Home("000");

            // A station's HomeAll completes on HOMING and SONSR alone: no WFCHK track check is
            // answered, yet the EFEM returns to Idle.
            Assert.True(OP.DoOperation($"{station}.{EfemOperation.HomeAll}"));
            Until(() => IsEfem(state), state);
            Answer($"MOV:HOMING/{code};", $"INF:HOMING/{code};");
            Answer($"MOV:SONSR/{code};", $"INF:SONSR/{code};");
            Until(() => IsEfem("Idle"), "EFEM idle after the home");
        }

        [Fact]
        public void HomeTracksTheAlignerWaferWhichPickAndPlaceMoveOnToTheLoadLock()
        {
            // Empties Aligner1, the robot and LLA first, so the presence digits are the only
            // source of the aligner's wafer.
            ClearSlots(ModuleName.Aligner1, ModuleName.EfemRobot, ModuleName.LLA);
            try
            {
                // Presence "001": the third digit is the aligner, so Aligner1 slot 0 gains a
                // wafer.
                Home("001");
                Assert.True(Wafers.CheckHasWafer(ModuleName.Aligner1, 0));

                OP.DoOperation($"{Robot}.Pick", Moves(new MoveItem(ModuleName.Aligner1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
                // Robot moves name Aligner1 as ALIGN3, as its home does.
                Answer("MOV:PICK/ALIGN3/ARM2;", "INF:PICK/ALIGN3/ARM2;");
                Until(() => Wafers.CheckHasWafer(ModuleName.EfemRobot, 0) && Wafers.CheckNoWafer(ModuleName.Aligner1, 0) && IsEfem("Idle"), "wafer picked from the aligner");

                OP.DoOperation($"{Robot}.Place", Moves(new MoveItem(ModuleName.EfemRobot, 0, ModuleName.LLA, 0, Hand.Blade1)));
                // LLA slot 0 is written as LLA01.
                Answer("MOV:PLACE/LLA01/ARM2;", "INF:PLACE/LLA01/ARM2;");
                Until(() => Wafers.CheckHasWafer(ModuleName.LLA, 0) && Wafers.CheckNoWafer(ModuleName.EfemRobot, 0) && IsEfem("Idle"), "wafer placed in LLA");
            }
            finally
            {
                ClearSlots(ModuleName.Aligner1, ModuleName.EfemRobot, ModuleName.LLA);
            }
        }

        [Fact]
        public void GotoGripAndUngripEndOnTheControllersReply()
        {
            Home("000");

            // InvokeGoto posts the goto to the entity's FSM and returns the message result; any
            // result other than IGNORED means the message was taken.
            Assert.NotEqual((int)FSM_MSG.IGNORED, Efem.InvokeGoto(ModuleName.LP1, 0));
            Until(() => IsEfem("Gotoing"), "Gotoing");
            // LP1 slot 0 with Blade1 becomes P101/ARM2, and the goto adds the wafer size, SIZE300.
            Answer("MOV:GO/P101/ARM2/SIZE300;", "INF:GO/P101/ARM2/SIZE300;");
            Until(() => IsEfem("Idle"), "EFEM idle after the goto");

            // Flip with "on" grips and with "off" ungrips; the text is upper-cased into SET:GAC,
            // and GripStateBlade1 holds the same upper-cased text afterwards.
            foreach (var (onOff, state) in new[] { ("on", "Gripping"), ("off", "Ungripping") })
            {
                Assert.True(OP.DoOperation($"{Robot}.{EfemOperation.Flip}", onOff, nameof(Hand.Blade1)));
                Until(() => IsEfem(state), state);
                Answer($"SET:GAC/{onOff.ToUpper()}/ARM2;", $"INF:GAC/{onOff.ToUpper()}/ARM2;");
                Until(() => IsEfem("Idle"), "EFEM idle after " + state);
                Assert.Equal(onOff.ToUpper(), Efem.EfemDevice.GripStateBlade1);
            }
        }

        [Fact]
        public void AlignLiftRaisesTheAlignerPinsAndEndsWhenTheyAreUp()
        {
            Home("000");

            // AlignLift on Aligner1 writes MOV:GP/ALIGN3/UP, and LiftIsUp becomes true once its
            // INF arrives.
            Assert.True(OP.DoOperation($"{ModuleName.Aligner1}.{EfemOperation.AlignLift}"));
            Until(() => IsEfem("Lifting"), "Lifting");
            Answer("MOV:GP/ALIGN3/UP;", "INF:GP/ALIGN3/UP;");
            Until(() => IsEfem("Idle"), "EFEM idle with the pins up");
            Assert.True(Efem.EfemDevice.LiftIsUp);
        }

        /// <summary>
        /// MoveAbort is accepted on EFEM and on Robot alike.
        /// </summary>
        [Theory]
        [InlineData(ModuleName.EFEM)]
        [InlineData(ModuleName.Robot)]
        public void MoveAbortLeavesTheRunningPickAndTheWaferWhereItWas(ModuleName module)
        {
            ClearSlots(ModuleName.LP1, ModuleName.EfemRobot);
            try
            {
                Home("000");
                OP.DoOperation("CreateWafer", "LP1", 0);

                OP.DoOperation($"{Robot}.Pick", Moves(new MoveItem(ModuleName.LP1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
                // The abort waits until the pick is written and the EFEM is Picking, so there is a
                // running move to leave.
                Until(() => Written("MOV:PICK/P101/ARM2;") && IsEfem("Picking"), "pick written");
                Assert.True(OP.DoOperation($"{module}.{EfemOperation.MoveAbort}"));
                // The EFEM returns to Idle without the pick's INF.
                Until(() => IsEfem("Idle"), "EFEM idle after the abort");

                // A late INF for the aborted pick must not move the wafer; the set wait gives the
                // entity time to act on it.
                Link.Reply("INF:PICK/P101/ARM2;\r");
                System.Threading.Thread.Sleep(200);
                Assert.True(Wafers.CheckHasWafer(ModuleName.LP1, 0));
                Assert.True(Wafers.CheckNoWafer(ModuleName.EfemRobot, 0));
            }
            finally
            {
                ClearSlots(ModuleName.LP1, ModuleName.EfemRobot);
            }
        }

        [Fact]
        public void OnlineIsKeptByTheEfemAndTakenByTheLoadPort()
        {
            // Takes the log length before the test, so only lines written during it are searched.
            long logStart = new FileInfo(Singleton<LogManager>.Instance.LogFile).Length;

            Assert.True(OP.DoOperation($"{ModuleName.EFEM}.Online", true));
            Until(() => Equals(DATA.Poll("EFEM.IsOnline"), true), "EFEM online");
            // Nothing published is awaited for the load port, only a set time before the EFEM goes
            // offline.
            Assert.True(OP.DoOperation($"{Port}.Online", true));
            System.Threading.Thread.Sleep(300);
            Assert.True(OP.DoOperation($"{ModuleName.EFEM}.Online", false));
            Until(() => Equals(DATA.Poll("EFEM.IsOnline"), false), "EFEM offline");

            // Passes when no log line from this test contains both EXCEPTION and Online.
            Assert.DoesNotContain(LogSince(logStart), line => line.Contains("EXCEPTION") && line.Contains("Online"));
        }

        [Fact]
        public void AMoveTheEfemDoesNotAnswerInTimeFaultsItWithAnAlarmAndRecoverClearsIt()
        {
            ClearSlots(ModuleName.LP1, ModuleName.EfemRobot);
            try
            {
                Home("000");
                OP.DoOperation("CreateWafer", "LP1", 0);
                // A motion timeout of 1 makes the unanswered pick fail quickly; the Setting is
                // disposed when the try block ends.
                using var timeout = new Setting("EFEM.MotionTimeout", 1);
                // Alarms raised before this point are skipped in the search below.
                int alarms = Alarms.Count;

                OP.DoOperation($"{Robot}.Pick", Moves(new MoveItem(ModuleName.LP1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
                Until(() => IsEfem("Error"), "EFEM in error after the pick timeout");
                // The new alarm must be ERR_ROUTINE_FAILED, and its description must mention the
                // timeout.
                Assert.Contains(Alarms.Skip(alarms), a => a.EventEnum == nameof(eEvent.ERR_ROUTINE_FAILED) && a.Description.Contains("timeout"));

                Link.ClearWritten();
                // Recover writes SET:ERROR/CLEAR; once it is answered, the EFEM returns to Idle
                // and its device Status to End.
                Assert.True(OP.DoOperation($"{ModuleName.EFEM}.{EfemOperation.Recover}"));
                Answer("SET:ERROR/CLEAR;", "INF:ERROR/CLEAR;");
                Until(() => IsEfem("Idle") && Efem.EfemDevice.Status == RState.End, "EFEM recovered");
            }
            finally
            {
                ClearSlots(ModuleName.LP1, ModuleName.EfemRobot);
            }
        }

        [Fact]
        public void ALoadPortCommandLeftUnansweredOrRefusedEndsInItsErrorWithAnAlarmAndHomeOrResetRecoverIt()
        {
            Home("000");
            // A load port timeout of 1 makes an unanswered command fail quickly; the Setting is
            // disposed at the end of the block.
            using (new Setting("EFEM.LoadPort.MotionTimeout", 1))
            {
                int alarms = Alarms.Count;
                LoadPort($"{Port}.Home", "Homing", "MOV:HOMING/P1;", null);
                // A home that times out puts LP1 back in Init, not Error, and raises an alarm with
                // LP1 as its source.
                Until(() => IsPort("Init"), "LP1 in Init after the home timeout");
                Assert.Contains(Alarms.Skip(alarms), a => a.Source == ModuleName.LP1.ToString() && a.EventEnum == nameof(eEvent.ERR_ROUTINE_FAILED));
                // The late INF is sent before homing again; the second home is answered in time
                // and ends in Idle.
                Link.Reply("INF:HOMING/P1;\r");

                LoadPort($"{Port}.Home", "Homing", "MOV:HOMING/P1;", "INF:HOMING/P1;");
                Until(() => IsPort("Idle"), "LP1 homed");

                alarms = Alarms.Count;
                // A CAN reply to the clamp faults both LP1 and the EFEM.
                LoadPort($"{Port}.Clamp", "Clamping", "MOV:CLAMP/P1;", "CAN:CLAMP/P1|BUSY;");
                Until(() => IsPort("Error") && IsEfem("Error"), "LP1 and the EFEM in error");
                Assert.Contains(Alarms.Skip(alarms), a => a.Source == ModuleName.LP1.ToString() && a.EventEnum == nameof(eEvent.ERR_ROUTINE_FAILED));

                // ReSet brings LP1 from Error back to Idle.
                Assert.True(OP.DoOperation($"{Port}.ReSet"));
                Until(() => IsPort("Idle"), "LP1 reset");
            }
        }

        [Fact]
        public void ALoadPortAbortLeavesItsRunningCommand()
        {
            Home("000");

            LoadPort($"{Port}.Load", "Loading", "MOV:LOAD/P1;", null);
            // Abort returns LP1 to Idle without the load's INF, which is given only afterwards.
            Assert.True(OP.DoOperation($"{Port}.Abort"));
            Until(() => IsPort("Idle"), "LP1 idle after the abort");
            Link.Reply("INF:LOAD/P1;\r");
        }

        /// <summary>One load port command: its state, the command it writes and the reply (none when null).</summary>
        private static void LoadPort(string operation, string state, string command, string reply)
        {
            // Cleared so the command check below cannot match an earlier write of the same text.
            Link.ClearWritten();
            Assert.True(OP.DoOperation(operation));
            Until(() => IsPort(state), "LP1 " + state);
            Until(() => Written(command), command + " written");
            // A null reply leaves the command unanswered, as the timeout and abort cases need.
            if (reply != null)
                Link.Reply(reply + "\r");
        }

        /// <summary>Brings the EFEM to Idle as EfemDeviceTests does: INI, EFEM.HomeAll, each command answered.</summary>
        private static void Home(string presence)
        {
            Link.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            Link.ClearWritten();
            Assert.True(OP.DoOperation($"{ModuleName.EFEM}.{EfemOperation.HomeAll}"));
            Answer("SET:ERROR/CLEAR;", "INF:ERROR/CLEAR;");
            Answer("MOV:HOMING/ALL;", "INF:HOMING/ALL;");
            Answer("MOV:SONSR/ALL;", "INF:SONSR/ALL;");
            Answer("GET:WFCHK/TRACK;", "INF:WFCHK/TRACK/" + presence + ";");
            Until(() => IsEfem("Idle"), "EFEM homed");
            // Cleared again at the end, so a test's own waits and asserts on WrittenMessages start
            // from an empty buffer.
            Link.ClearWritten();
        }

        /// <summary>
        /// All alarm events so far; tests take the count before an action and search only the newer
        /// ones with Skip.
        /// </summary>
        private static List<EventItem> Alarms => Singleton<EventManager>.Instance.GetAlarmEvent();

        private static IEnumerable<string> LogSince(long start)
        {
            // FileShare.ReadWrite lets the file be opened while another handle writes to it, and
            // reading starts at the length taken before the test.
            using (var stream = new FileStream(Singleton<LogManager>.Instance.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                // Split on LF only; any CR stays at a line's end, which does not affect Contains.
                return new StreamReader(stream).ReadToEnd().Split('\n');
            }
        }

        private static void Answer(string command, string reply)
        {
            Until(() => Written(command), command + " written");
            Link.Reply(reply + "\r");
        }

        private static bool Written(string command) => Link.WrittenMessages.Contains(command + "\r");

        private static bool IsEfem(string state) => (string)DATA.Poll("EFEM.FsmState") == state;

        private static bool IsPort(string state) => (string)DATA.Poll($"{Port}.FsmState") == state;

        private static Queue<MoveItem> Moves(MoveItem move) => new Queue<MoveItem>(new[] { move });

        private static void ClearSlots(params ModuleName[] modules)
        {
            // Deletes slots 0 and 1 of each module given; each result is ignored, so empty slots
            // pass without effect.
            foreach (var module in modules)
                for (int slot = 0; slot < 2; slot++)
                    OP.DoOperation("DeleteWafer", module.ToString(), slot);
        }

        /// <summary>
        /// Polls every 20 ms, 4 s by default; a timeout also reports the EFEM's and LP1's FSM
        /// states beside the written messages.
        /// </summary>
        private static void Until(Func<bool> condition, string what, int timeoutMs = 4000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("Timed out waiting for " + what + "; EFEM " + DATA.Poll("EFEM.FsmState") + ", LP1 " + DATA.Poll($"{Port}.FsmState") + "; written: " + string.Join(" | ", Link.WrittenMessages));
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
