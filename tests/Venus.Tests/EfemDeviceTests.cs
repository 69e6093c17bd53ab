/*
 * Drives the EFEM controller, its robot and its load ports through operator operations. Each test
 * waits until the expected command appears among the messages written to the EFEM's device link,
 * then feeds the controller's reply text back through the same link. It then checks the states
 * published in DATA and the wafer positions held by WaferManager. The Home helper brings the EFEM
 * from INI to Idle and runs near the start of every test except the pre-aligner one. Wafers, link
 * buffers and PLC variables are singletons that outlive a test, so tests delete the wafers they
 * create and the swap test puts back the PLC inputs it changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using Venus_Core;
using Venus_RT.Devices.PreAligner;
using Venus_RT.Modules;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The EFEM controller (JetEfem, created by the EFEM entity that RouteManager builds), its
    /// robot and load ports, driven through the operator's operations, with the controller's
    /// replies given to its socket link; and the pre-aligners on their serial lines. The EFEM
    /// entity's own thread runs the routines and the background (load port) commands.
    /// </summary>
    public class EfemDeviceTests
    {
        /// <summary>
        /// Looked up by the configured EFEM.IPAddress on each access, so it is the link the EFEM
        /// entity writes its commands to and reads its replies from.
        /// </summary>
        private static DeviceLink Link => DeviceLink.Get(SC.GetStringValue("EFEM.IPAddress"));
        private static WaferManager Wafers => Singleton<WaferManager>.Instance;

        /// <summary>
        /// xUnit builds a new instance for each test, so RtBoot.Start runs before every test, while
        /// the RT's singletons carry their state from one test to the next.
        /// </summary>
        public EfemDeviceTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void HomeAllRunsTheHomeSequenceAndTakesArmPresenceFromTheTrackCheck()
        {
            // Removing any upper-arm wafer first means the wafer asserted below can only come from
            // the presence digits of the track check.
            OP.DoOperation("DeleteWafer", "EfemRobot", (int)Hand.Upper);

            // Presence "100": the first digit is the upper arm and the second the lower, as the
            // two asserts show, so only the upper arm gains a wafer.
            Home("100");

            Assert.True(Wafers.CheckHasWafer(ModuleName.EfemRobot, (int)Hand.Upper));
            Assert.True(Wafers.CheckNoWafer(ModuleName.EfemRobot, (int)Hand.Lower));
            // Deletes the wafer the home created so later tests start with an empty upper arm.
            OP.DoOperation("DeleteWafer", "EfemRobot", (int)Hand.Upper);
        }

        [Fact]
        public void PickAndPlaceWriteTheRobotMovesAndMoveTheWaferOnTheirCompletion()
        {
            Home("000");
            ClearSlots(ModuleName.LP1, 0, 1);
            Assert.True(OP.DoOperation("CreateWafer", "LP1", 0));

            // Answer only checks that a message is contained in the buffer, so clearing it keeps a
            // pick command left by an earlier test from matching.
            Link.ClearWritten();
            OP.DoOperation("Robot.Pick", Moves(new MoveItem(ModuleName.LP1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
            // LP1 slot 0 is written as P101 and Blade1 as ARM2; the INF carrying the same text as
            // the MOV is its completion.
            Answer("MOV:PICK/P101/ARM2;", "INF:PICK/P101/ARM2;");
            // The wafer moves from LP1 to the robot only once the INF arrives, and the EFEM must
            // also be back in Idle before the place can start.
            Until(() => Wafers.CheckHasWafer(ModuleName.EfemRobot, 0) && Wafers.CheckNoWafer(ModuleName.LP1, 0) && IsEfem("Idle"), "wafer picked");

            OP.DoOperation("Robot.Place", Moves(new MoveItem(ModuleName.EfemRobot, 0, ModuleName.LP1, 1, Hand.Blade1)));
            // Slot 1 becomes P102: the slot index plus one, after the P1 prefix.
            Answer("MOV:PLACE/P102/ARM2;", "INF:PLACE/P102/ARM2;");
            Until(() => Wafers.CheckHasWafer(ModuleName.LP1, 1) && Wafers.CheckNoWafer(ModuleName.EfemRobot, 0) && IsEfem("Idle"), "wafer placed");
            ClearSlots(ModuleName.LP1, 0, 1);
        }

        [Fact]
        public void MapWritesTheMappingMoveAndTheSlotEventCreatesTheWafers()
        {
            Home("000");
            ClearSlots(ModuleName.LP1, 0, 25);

            Link.ClearWritten();
            // Map returns at once; the mapping runs on the entity's thread and is followed through
            // the written MOV:MAPPING/P1 and the replies given to it.
            Assert.True(OP.DoOperation("LP1.Map"));
            // Slot digits: 0 empty, 1 a wafer, 2..6 double, 7 and above unknown.
            Answer("MOV:MAPPING/P1;", "EVT:MOTNTYP/P1/1015900000000000000000001;");
            // The slot event alone does not end the job: the EFEM stays in Mapping until the
            // mapping move's INF arrives.
            Assert.Equal("Mapping", DATA.Poll("EFEM.FsmState"));
            // Replied directly, because MOV:MAPPING was already written and has been answered with
            // the event.
            Link.Reply("INF:MAPPING/P1;\r");

            Until(() => (bool)DATA.Poll("LP1.IsMapped") && IsEfem("Idle"), "LP1 mapped and the EFEM idle");
            // Digits 0 and 1 pass through, the double 5 becomes 2 and the unknown 9 becomes 7, so
            // the event's 10159… is published as 10127…, with the last slot's 1 kept.
            Assert.Equal("1012700000000000000000001", DATA.Poll("LP1.SlotMap"));
            ClearSlots(ModuleName.LP1, 0, 25);
        }

        /// <summary>
        /// Three reply kinds other than INF (CAN with a reason, NAK, and ABS with an error and an
        /// arm) must each fault the EFEM the same way.
        /// </summary>
        [Theory]
        [InlineData("CAN:PICK/P101|BUSY;")]
        [InlineData("NAK:PICK/P101;")]
        [InlineData("ABS:PICK/P101|ERROR/ARM2/E1234;")]
        public void AnErrorReplyToAMoveFaultsTheEfemAndTheEntity(string error)
        {
            Home("000");
            ClearSlots(ModuleName.LP1, 0, 1);
            // Empties the robot's slot 0 so the pick's target is free, whatever an earlier test
            // left there.
            OP.DoOperation("DeleteWafer", "EfemRobot", 0);
            OP.DoOperation("CreateWafer", "LP1", 0);

            Link.ClearWritten();
            OP.DoOperation("Robot.Pick", Moves(new MoveItem(ModuleName.LP1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
            Answer("MOV:PICK/P101/ARM2;", error);

            Until(() => IsEfem("Error"), "EFEM in error");
            // Besides the entity's Error state, the device's own Status must read Failed.
            Assert.Equal(RState.Failed, Singleton<RouteManager>.Instance.EFEM.EfemDevice.Status);
            // The pick never completed, so the wafer is still tracked on LP1.
            Assert.True(Wafers.CheckHasWafer(ModuleName.LP1, 0));
            ClearSlots(ModuleName.LP1, 0, 1);
            OP.DoOperation("DeleteWafer", "EfemRobot", 0);
        }

        [Fact]
        public void StrayRepliesAndLoadPortCommandsWaitForTheRunningRobotMove()
        {
            Home("000");
            ClearSlots(ModuleName.LP1, 0, 1);
            OP.DoOperation("DeleteWafer", "EfemRobot", 0);
            OP.DoOperation("CreateWafer", "LP1", 0);

            Link.ClearWritten();
            OP.DoOperation("Robot.Pick", Moves(new MoveItem(ModuleName.LP1, 0, ModuleName.EfemRobot, 0, Hand.Blade1)));
            // Waits until the pick is on the wire, so the load port command below arrives while
            // the robot move is running.
            Until(() => Written("MOV:PICK/P101/ARM2;"), "pick written");
            // The operation is accepted even though its command cannot be written yet.
            Assert.True(OP.DoOperation("LP2.Load"));
            // An INF:LOAD that no written command asked for; it must not mark LP2 loaded.
            Link.Reply("INF:LOAD/P2;\r");
            // In the passing case nothing observable changes, so a set wait gives the entity
            // thread time to act before the asserts.
            System.Threading.Thread.Sleep(500);

            Assert.False(Written("MOV:LOAD/P2;"));
            Assert.False((bool)DATA.Poll("LP2.IsLoaded"));
            Assert.True(Wafers.CheckHasWafer(ModuleName.LP1, 0));

            // Completing the pick releases the held load, which is written only now.
            Link.Reply("INF:PICK/P101/ARM2;\r");
            Answer("MOV:LOAD/P2;", "INF:LOAD/P2;");
            Until(() => (bool)DATA.Poll("LP2.IsLoaded") && Wafers.CheckHasWafer(ModuleName.EfemRobot, 0), "LP2 loaded after the pick");
            OP.DoOperation("DeleteWafer", "EfemRobot", 0);
        }

        [Fact]
        public void ALoadPortRunsACarrierThroughItsCommandsAndTakesItsStateFromTheReplies()
        {
            Home("000");
            // Carrier present (bit 0) and placed (bit 1 clear), 300 mm (bit 8 clear), no protrusion (bit 9).
            Link.Reply("EVT:SYSSTATUS/P1/2C1/0;\r");
            // CassettePresent is published as an int: 1 here, 0 after the carrier leaves.
            Assert.Equal(1, DATA.Poll("LP1.CassettePresent"));
            Assert.Equal("WAFER_SIZE_300", DATA.Poll("LP1.WaferSize"));

            // Each step waits for LP1 to be idle, runs the operation, answers its command and
            // waits for the published value; the steps go in through load, clamp and dock, then
            // the carrier ID and tag, and back out in reverse.
            Step("LP1.Load", null, "MOV:LOAD/P1;", "INF:LOAD/P1;", "LP1.IsLoaded", true);
            Step("LP1.Clamp", null, "MOV:CLAMP/P1;", "INF:CLAMP/P1;", "LP1.IsClamped", true);
            Step("LP1.Dock", null, "MOV:DOCK/P1;", "INF:DOCK/P1;", "LP1.IsDocked", true);
            // Reading the carrier ID and reading the tag both write GET:CIDR/P1; the reply's last
            // field becomes CarrierId or SmartTag, depending on which operation asked.
            Step("LP1.ReadCarrierId", null, "GET:CIDR/P1;", "INF:CIDR/P1/CAR001;", "LP1.CarrierId", "CAR001");
            // The write operation's argument is appended to SET:CIDR/P1 as given.
            Step("LP1.WriteCarrierID", "CAR002", "SET:CIDR/P1/CAR002;", "INF:CIDR/P1/CAR002;", "LP1.CarrierId", "CAR002");
            Step("LP1.ReadTagData", null, "GET:CIDR/P1;", "INF:CIDR/P1/TAG001;", "LP1.SmartTag", "TAG001");
            Step("LP1.WriteTagData", "TAG002", "SET:CIDR/P1/TAG002;", "INF:CIDR/P1/TAG002;", "LP1.SmartTag", "TAG002");
            Step("LP1.Undock", null, "MOV:UNDOCK/P1;", "INF:UNDOCK/P1;", "LP1.IsDocked", false);
            Step("LP1.Unclamp", null, "MOV:UNCLAMP/P1;", "INF:UNCLAMP/P1;", "LP1.IsClamped", false);
            // Unload writes UNLD, not UNLOAD.
            Step("LP1.Unload", null, "MOV:UNLD/P1;", "INF:UNLD/P1;", "LP1.IsLoaded", false);

            // With bit 0 now clear the carrier is gone: CassettePresent drops to 0 and the carrier
            // ID read earlier is cleared to an empty string.
            Link.Reply("EVT:SYSSTATUS/P1/2C0/0;\r");
            Assert.Equal(0, DATA.Poll("LP1.CassettePresent"));
            Assert.Equal("", DATA.Poll("LP1.CarrierId"));
        }

        /// <summary>
        /// Hex alarm words: 17FF clears only bit 11 (0x800) of 1FFF and the EFEM stays Idle, while
        /// 1FFE clears only bit 0 and puts it in Error.
        /// </summary>
        [Theory]
        [InlineData("1FFF", "Idle")]
        [InlineData("17FF", "Idle")]
        [InlineData("1FFE", "Error")]
        public void ASystemAlarmBitPutsTheEfemInErrorButTheLightCurtainOnlyWarns(string alarms, string state)
        {
            Home("000");

            Link.Reply($"EVT:SYSSTATUS/SYSTEM/{alarms}/0;\r");
            // The Idle cases have no state change to wait on, so a set wait lets the entity handle
            // the event before the state is read.
            System.Threading.Thread.Sleep(300);

            Assert.Equal(state, DATA.Poll("EFEM.FsmState"));
        }

        [Fact]
        public void AlignNeedsAWaferOnTheAlignerThenWritesTheOrientMoveWithItsAngleAndEndsOnItsReply()
        {
            Home("000");
            // Aligner1 must hold no wafer here, so the first Align meets the empty-aligner case.
            OP.DoOperation("DeleteWafer", "Aligner1", 0);

            Link.ClearWritten();
            // Slot 0, angle 90: with no wafer on the aligner the operation still returns true, but
            // nothing is written and the EFEM stays Idle.
            Assert.True(OP.DoOperation("Aligner1.Align", 0, 90));
            System.Threading.Thread.Sleep(300);
            Assert.True(IsEfem("Idle"));
            Assert.Empty(Link.WrittenMessages);

            Assert.True(OP.DoOperation("CreateWafer", "Aligner1", 0));
            Assert.True(OP.DoOperation("Aligner1.Align", 0, 90));
            // The angle is written with three integer digits and two decimals, so 90 becomes
            // A090.00; the EFEM stays in Aligning until the reply.
            Until(() => Written("MOV:ORIENT/A090.00;") && IsEfem("Aligning"), "orient written");
            Link.Reply("INF:ORIENT/A090.00;\r");
            Until(() => IsEfem("Idle"), "EFEM idle after the align");
            OP.DoOperation("DeleteWafer", "Aligner1", 0);
        }

        [Fact]
        public void SwapOpensTheLoadLockDoorExchangesTheWafersAndClosesTheDoorOnceTheRobotIsOut()
        {
            // These PLC inputs are changed below and put back in finally, because the PLC
            // variables outlive the test.
            string[] inputs = { "TM.DI_LLA_ATM_SENS", "TM.DI_LLALID_Closed", "TM.DI_LLAESLITDOOR_Opened", "TM.DI_LLAESLITDOOR_Closed", "TM.DI_EFEMROBOTNOTEXTENDLLA" };
            var saved = inputs.ToDictionary(i => i, i => Plc.GetVariable(i));
            try
            {
                Home("000");
                ClearSlots(ModuleName.LLA, 0, 2);
                ClearSlots(ModuleName.EfemRobot, 0, 2);
                OP.DoOperation("CreateWafer", "LLA", 0);
                OP.DoOperation("CreateWafer", "EfemRobot", 1);
                // InnerId identifies each wafer, so the exchange is checked by identity rather
                // than by presence alone.
                Guid fromLoadLock = Wafers.GetWafer(ModuleName.LLA, 0).InnerId, fromRobot = Wafers.GetWafer(ModuleName.EfemRobot, 1).InnerId;
                // LLA at atmosphere with its lid closed, its EFEM door closed, the robot not yet reported out.
                Input("TM.DI_LLA_ATM_SENS", true);
                Input("TM.DI_LLALID_Closed", true);
                Door(false);
                Input("TM.DI_EFEMROBOTNOTEXTENDLLA", false);
                // LLA.Home brings the load lock to Idle under these inputs before the swap asks it
                // to open.
                Assert.True(OP.DoOperation("LLA.Home"));
                Until(() => (string)DATA.Poll("LLA.FsmState") == "Idle", "LLA idle");

                Link.ClearWritten();
                // Two moves in this order: pick from LLA slot 0 with Blade1, then place the wafer
                // from robot slot 1 into the same LLA slot with Blade2.
                OP.DoOperation("Robot.Swap", new Queue<MoveItem>(new[]
                {
                    new MoveItem(ModuleName.LLA, 0, ModuleName.EfemRobot, 0, Hand.Blade1),
                    new MoveItem(ModuleName.EfemRobot, 1, ModuleName.LLA, 0, Hand.Blade2),
                }));
                // The swap starts by having the LLA set its EFEM door open output, after which the
                // load lock reports Ready_For_EFEM.
                Until(() => Equals(Plc.GetVariable("TM.DO_LLAESLITDOOR_Open"), true), "LLA EFEM door opened");
                Assert.Equal("Ready_For_EFEM", DATA.Poll("LLA.FsmState"));
                // No robot command is written while the door feedback still reads closed; the
                // opened feedback below releases the robot.
                Assert.Empty(Link.WrittenMessages);
                Door(true);
                // Blade1 is ARM2 and Blade2 is ARM1, and LLA slot 0 is written as LLA01.
                Answer("MOV:PICK/LLA01/ARM2;", "INF:PICK/LLA01/ARM2;");
                Answer("MOV:PLACE/LLA01/ARM1;", "INF:PLACE/LLA01/ARM1;");
                Until(() => Wafers.GetWafer(ModuleName.EfemRobot, 0).InnerId == fromLoadLock && Wafers.GetWafer(ModuleName.LLA, 0).InnerId == fromRobot, "wafers exchanged");

                // After the exchange the close output must stay off while the robot-not-extended
                // input is false; the set wait gives the load lock time to close early if it
                // would.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(false, Plc.GetVariable("TM.DO_LLAESLITDOOR_Close"));
                // Reporting the robot as out of the LLA lets the door close.
                Input("TM.DI_EFEMROBOTNOTEXTENDLLA", true);
                Until(() => Equals(Plc.GetVariable("TM.DO_LLAESLITDOOR_Close"), true), "LLA EFEM door closed");
                // Closed feedback lets both the load lock and the EFEM finish and return to Idle.
                Door(false);
                Until(() => IsEfem("Idle") && (string)DATA.Poll("LLA.FsmState") == "Idle", "EFEM and LLA idle");
            }
            finally
            {
                foreach (var input in saved)
                    Plc.SetVariable(input.Key, input.Value);
                ClearSlots(ModuleName.LLA, 0, 2);
                ClearSlots(ModuleName.EfemRobot, 0, 2);
            }
        }

        /// <summary>
        /// HongHuVPA ends its lines with CR and writes ALGN; SunWayVPA uses CR LF and prefixes
        /// ALIGNER.
        /// </summary>
        [Theory]
        [InlineData(typeof(HongHuVPA), "Aligner2", "ALGN", "\r")]
        [InlineData(typeof(SunWayVPA), "Aligner3", "ALIGNER ALGN", "\r\n")]
        public void APreAlignerAlignsAfterHomeAndABadReplyIsAnError(Type type, string module, string align, string nl)
        {
            // The aligner is built here from its module name rather than taken from the running
            // RT; its serial link is found through the module's AlignerPort setting.
            var aligner = (IPreAlign)Activator.CreateInstance(type, (ModuleName)Enum.Parse(typeof(ModuleName), module));
            var link = DeviceLink.Get(SC.GetStringValue(module + ".AlignerPort"));
            // Align is refused until the aligner has been homed.
            Assert.False(aligner.Align());

            Assert.True(aligner.Home());
            // _RDY ends the home and returns Status to Init.
            link.Reply("_RDY" + nl);
            Until(() => aligner.Status == RState.Init, "aligner homed");
            // Cleared so that WrittenText holds only the align command.
            link.ClearWritten();
            Assert.True(aligner.Align());
            Assert.Equal(align + nl, link.WrittenText);
            // In the DATA line the second number becomes ROffset, the third TOffset, and the
            // trailing Y marks the result as over range; the _RDY that follows ends the align.
            link.Reply("DATA 0 120 -45 0 Y" + nl + "_RDY" + nl);
            Until(() => aligner.Status == RState.Init, "aligned");
            Assert.Equal(120, aligner.ROffset);
            Assert.Equal(-45, aligner.TOffset);
            Assert.True(aligner.IsOverRange);

            Assert.True(aligner.Align());
            // An _ERR reply puts the aligner in error, after which Align is refused again.
            link.Reply("_ERR 16" + nl);
            Until(() => aligner.IsError, "aligner error");
            Assert.False(aligner.Align());
        }

        /// <summary>
        /// Brings the EFEM to Idle the program's way: the controller's INI (communication ready)
        /// puts the entity in Init, EFEM.HomeAll runs the home routine, and each command it writes
        /// is answered; the wafer check answers with the arms' and aligner's presence digits.
        /// </summary>
        private static void Home(string presence)
        {
            Link.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            // Cleared so each Answer below waits for a command written by this home, not one from
            // an earlier home.
            Link.ClearWritten();
            Assert.True(OP.DoOperation("EFEM.HomeAll"));
            // Each reply is held until its command appears, so the routine steps through
            // ERROR/CLEAR, HOMING, SONSR and WFCHK one at a time.
            Answer("SET:ERROR/CLEAR;", "INF:ERROR/CLEAR;");
            Answer("MOV:HOMING/ALL;", "INF:HOMING/ALL;");
            Answer("MOV:SONSR/ALL;", "INF:SONSR/ALL;");
            Answer("GET:WFCHK/TRACK;", "INF:WFCHK/TRACK/" + presence + ";");
            Until(() => IsEfem("Idle"), "EFEM homed");
            // Homing leaves LP1 unloaded, which the carrier steps in the load port test start
            // from.
            Assert.False((bool)DATA.Poll("LP1.IsLoaded"));
        }

        /// <summary>One load port operation: the command it writes, the reply, the state that follows.</summary>
        private static void Step(string operation, string arg, string command, string reply, string data, object value)
        {
            // Load port commands run in the background, so each step starts only once LP1's Status
            // reads Idle again and cannot overlap the step before.
            Until(() => (string)DATA.Poll("LP1.Status") == "Idle", "LP1 idle before " + operation);
            Link.ClearWritten();
            Assert.True(arg == null ? OP.DoOperation(operation) : OP.DoOperation(operation, arg));
            Answer(command, reply);
            // Equals compares the boxed values, so a bool or string from DATA matches an expected
            // value of the same type.
            Until(() => Equals(DATA.Poll(data), value), $"{data} {value} after {operation}");
        }

        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;

        /// <summary>
        /// Fails the test, naming the point, when the PLC does not take the value.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        /// <summary>The LLA EFEM door's feedback, as its cylinder gives it.</summary>
        private static void Door(bool open)
        {
            // The two feedback inputs are always set to opposite values.
            Input("TM.DI_LLAESLITDOOR_Opened", open);
            Input("TM.DI_LLAESLITDOOR_Closed", !open);
        }

        /// <summary>
        /// Replies only after the command has been written, adding the CR terminator that the
        /// link's messages carry.
        /// </summary>
        private static void Answer(string command, string reply)
        {
            Until(() => Written(command), command + " written");
            Link.Reply(reply + "\r");
        }

        /// <summary>
        /// Matches the whole message including its CR, so a command that is only a prefix of
        /// another does not match.
        /// </summary>
        private static bool Written(string command) => Link.WrittenMessages.Contains(command + "\r");

        private static bool IsEfem(string state) => (string)DATA.Poll("EFEM.FsmState") == state;

        /// <summary>
        /// Pick and place take a queue of moves, so a single move is wrapped in one.
        /// </summary>
        private static Queue<MoveItem> Moves(MoveItem move) => new Queue<MoveItem>(new[] { move });

        private static void ClearSlots(ModuleName module, int first, int count)
        {
            // Deletes slots first through first + count - 1; each operation's result is ignored,
            // so empty slots pass without effect on the test.
            for (int slot = first; slot < first + count; slot++)
                OP.DoOperation("DeleteWafer", module.ToString(), slot);
        }

        private static void Until(Func<bool> condition, string what, int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms; past the timeout (3 s by default) the test fails, naming the
            // awaited step and listing every message written so far, which shows where a sequence
            // stopped.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("Timed out waiting for " + what + "; written: " + string.Join(" | ", Link.WrittenMessages));
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
