/*
 * Boots the RT before each test and then drives it the way an operator does, through
 * OP.DoOperation, and the way the factory host does, through RouteManager.ExcuteCommand. Results
 * are read back through DATA.Poll, the wafer tracker, captured events and database rows. The
 * hardware is played by DeviceLink objects and PLC variables: the tests wait for the exact text
 * the RT writes to a link, inject the reply, and set inputs on TwincatAdoObjectManager. Answering
 * and Plant keep replying in the background while they are alive. The helpers must run in order
 * (Idle, then CarrierReady, then JobReady or ModulesOnline), and JobDone or CarrierDone in a
 * finally block undoes them, because every test shares the same singletons.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.IO;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using Venus_Core;
using Venus_RT.Modules;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The system level: RouteManager's operations as the operator UI invokes them, and the factory
    /// host's remote commands as the SECS/GEM link hands them to RouteManager.ExcuteCommand.
    /// </summary>
    public class SystemTests
    {
        private static RouteManager Route => Singleton<RouteManager>.Instance;
        private static WaferManager Wafers => Singleton<WaferManager>.Instance;
        /// <summary>
        /// The link is looked up by the configured address on every access, so Efem and Robot
        /// follow whatever EFEM.IPAddress and TM.IPAddress hold at that moment.
        /// </summary>
        private static DeviceLink Efem => DeviceLink.Get(SC.GetStringValue("EFEM.IPAddress"));
        private static DeviceLink Robot => DeviceLink.Get(SC.GetStringValue("TM.IPAddress"));
        private static DatabaseManager Db => Singleton<DatabaseManager>.Instance;

        /// <summary>
        /// xUnit builds a new instance for each test, so RtBoot.Start is called before every test,
        /// not once per class.
        /// </summary>
        public SystemTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void ACommandWithNoEntryInTheCurrentStateIsRefusedWithRouteManagersReason()
        {
            // The state is read once and reused in every expected message, so the test holds
            // whether the RT sits in Init or in Idle.
            string state = (string)DATA.Poll("Rt.Status");
            Assert.Contains(state, new[] { "Init", "Idle" });
            using (var events = new Events())
            {
                Assert.False(OP.DoOperation("System.SetManualMode"));
                Assert.False(OP.DoOperation("System.CassetteLeave"));
                Assert.False(OP.DoOperation("System.ResetIdleCleanTime", "PMA"));
                Assert.False(OP.DoOperation("TMCycle.Abort"));
                // The host's STARTJOB goes through the same state check as the operator operations
                // and is reported under the name StartEAPJob.
                Assert.False(Route.ExcuteCommand("STARTJOB", new object[] { "CJ1" }, out _));

                // The names pair in order with the five refused calls: TMCycle.Abort is reported
                // as StopCycle and STARTJOB as StartEAPJob. The separator before "can not" is a
                // full-width comma, and the match is exact.
                foreach (string msg in new[] { "SetManualMode", "CassetteLeave", "ResetIdleCleanTime", "StopCycle", "StartEAPJob" })
                    events.Saw($"System is in {state} state，can not do {msg}");
            }
            // A refused command must leave Rt.Status unchanged.
            Assert.Equal(state, DATA.Poll("Rt.Status"));
        }

        [Fact]
        public void AWaferOperationNamingAModuleOrSlotThatIsNotThereIsRefused()
        {
            using (var events = new Events())
            {
                // PMD is also reported as not installed by the installed-module test, so any slot
                // of it is an invalid position.
                Assert.False(OP.DoOperation("CreateWafer", "PMD", 0));
                // Slot index 1 is refused for PMA, so PMA accepts only index 0.
                Assert.False(OP.DoOperation("CreateWafer", "PMA", 1));
                Assert.False(OP.DoOperation("DeleteWafer", "PMD", 0));
                // The source module is checked before anything else, so an unknown name gives the
                // "Parameter source" message rather than a position message.
                Assert.False(OP.DoOperation("System.MoveWafer", "PMX", 0, "LP1", 0, false, 0, false, 0, "Blade1"));
                // The return messages give the slot one-based: index 0 reads as "LP1 1" and "PMA
                // 1".
                Assert.False(OP.DoOperation("ReturnWafer", "LP1", 0));
                Assert.False(OP.DoOperation("ReturnWafer", "PMA", 0));

                events.Saw("Invalid position，PMD，0");
                events.Saw("Invalid position，PMA，1");
                events.Saw("Parameter source PMX not valid");
                events.Saw("Wafer already at LoadPort LP1 1, return operation is not valid");
                events.Saw("No wafer at PMA 1, return operation is not valid");
            }
        }

        [Fact]
        public void CreateAndDeleteWaferTrackAWaferInTheNamedSlotAndSetWaferSizeSizesIt()
        {
            // Clears the slot first so the test does not depend on what earlier tests left behind.
            // Deleting from an empty slot still reports success, as the last call in this test
            // shows.
            OP.DoOperation("DeleteWafer", "PMA", 0);

            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
            Assert.True(Wafers.CheckHasWafer(ModuleName.PMA, 0));
            var wafer = Wafers.GetWafer(ModuleName.PMA, 0);
            // A wafer created in PMA starts with status Process.
            Assert.Equal(WaferStatus.Process, wafer.Status);
            // Creating on an occupied slot reports success and keeps the existing wafer object,
            // which Assert.Same checks by reference.
            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
            Assert.Same(wafer, Wafers.GetWafer(ModuleName.PMA, 0));

            Assert.True(OP.DoOperation("System.SetWaferSize", "PMA", "4"));
            Assert.Equal(WaferSize.WS4, Wafers.GetWafer(ModuleName.PMA, 0).Size);
            // The operation reports success for "8", yet the size stays WS4.
            Assert.True(OP.DoOperation("System.SetWaferSize", "PMA", "8"));
            Assert.Equal(WaferSize.WS4, Wafers.GetWafer(ModuleName.PMA, 0).Size);

            Assert.True(OP.DoOperation("DeleteWafer", "PMA", 0));
            Assert.True(Wafers.CheckNoWafer(ModuleName.PMA, 0));
            Assert.True(OP.DoOperation("DeleteWafer", "PMA", 0));
        }

        [Fact]
        public void IsModuleInstalledAndMachineParameterSetAnswerFromAndWriteTheSettings()
        {
            // This operation is given a ModuleName value rather than a string: PMC answers
            // installed and PMD does not.
            Assert.True(OP.DoOperation("System.IsModuleInstalled", ModuleName.PMC));
            Assert.False(OP.DoOperation("System.IsModuleInstalled", ModuleName.PMD));

            // The setting is flipped with 1 - mode, so 0 becomes 1 and 1 becomes 0. The finally
            // block writes the original back through SC even if an assertion fails.
            int mode = SC.GetValue<int>("System.Job.PPSelectFoupMode");
            try
            {
                Assert.True(OP.DoOperation("MachineParameterSet", "System.Job.PPSelectFoupMode", 1 - mode));
                Assert.Equal(1 - mode, SC.GetValue<int>("System.Job.PPSelectFoupMode"));
            }
            finally
            {
                SC.SetItemValue("System.Job.PPSelectFoupMode", mode);
            }
        }

        [Fact]
        public void HostCommandsAreRefusedOutsideAutoModeAndForAPortThatIsNotThereOrHasNoCarrier()
        {
            // The PP-SELECT arguments are port, job id, lot id and slot list. Outside auto mode
            // the command is refused before any of them is checked.
            Refused("PP-SELECT", "System is not in Auto,cannot create job", "1", "CJ1", "LOT1", new object[] { "Seq" });
            // A port that is not a number is refused as invalid data, whereas a numeric port with
            // no load port (4 becomes LP4) is refused as null.
            Refused("LOAD", "x is invalid data", "x");
            Refused("LOAD", "LP4 is null", "4");
            Refused("UNLOAD", "LP4 is null", "4");
            Refused("READID", "x is invalid data", "x");
            Refused("WRITEID", "LP4 is null", "4", "CAR1");
            Refused("MAPCASSETTE", "LP4 is null", "4");
            // An unknown job id gives the same reason format for each of STOPJOB, ABORTJOB,
            // PAUSEJOB and RESUMEJOB.
            Refused("STOPJOB", "stop job rejected, not found job with id CJX", "CJX");
            Refused("ABORTJOB", "abort job rejected, not found job with id CJX", "CJX");
            Refused("PAUSEJOB", "pause job rejected, not found job with id CJX", "CJX");
            Refused("RESUMEJOB", "resume job rejected, not found job with id CJX", "CJX");
            // DCMMODECHANGE is refused with an empty reason whether it gets no argument, "1" or
            // "4".
            Refused("DCMMODECHANGE", "");
            Refused("DCMMODECHANGE", "", "1");
            Refused("DCMMODECHANGE", "", "4");
        }

        [Fact]
        public void HomeWaitsForEveryModuleAndAbortLeavesItForInit()
        {
            // Puts the EFEM in Init and clears both written lists, so the home messages waited for
            // later are only the new ones.
            EfemToInit();
            Assert.True(OP.DoOperation("System.Home"));
            Until(() => Sys("Homing"), "system homing");
            // A second Home is refused while the first is still Homing.
            Assert.False(OP.DoOperation("System.Home"));
            // Abort returns the system to Init while the modules' own homes keep running, which is
            // why the homes are answered afterwards.
            Assert.True(OP.DoOperation("System.Abort"));
            Until(() => Sys("Init"), "system back in Init");
            Assert.True((bool)DATA.Poll("System.IsIdle"));
            Assert.False((bool)DATA.Poll("System.IsBusy"));
            // The modules' own homes go on; answering them leaves them idle.
            AnswerHomes();

            // Abort left the system in Init, so Idle() homes again and answers every module before
            // the module states are checked.
            Idle();
            Assert.Equal(1, DATA.Poll("EquipmentStatus"));
            Assert.Equal("Idle", DATA.Poll("TM.FsmState").ToString());
            Assert.Equal("Idle", DATA.Poll("PMA.FsmState").ToString());
            Assert.Equal("Idle", DATA.Poll("LLB.FsmState").ToString());
        }

        [Fact]
        public void AutoModeIsEnteredFromIdleAndLeftWhenNoJobRuns()
        {
            Idle();
            // EquipmentMode reads 1 in manual Idle and 0 once AutoIdle is reached.
            Assert.Equal(1, DATA.Poll("EquipmentMode"));
            Assert.True(OP.DoOperation("System.SetAutoMode"));
            Until(() => Sys("AutoIdle"), "auto idle");
            Assert.True((bool)DATA.Poll("System.IsAutoMode"));
            Assert.Equal(0, DATA.Poll("EquipmentMode"));
            // Home is refused in AutoIdle.
            Assert.False(OP.DoOperation("System.Home"));
            Assert.True(OP.DoOperation("System.SetManualMode"));
            Until(() => Sys("Idle"), "manual idle");
            Assert.False((bool)DATA.Poll("System.IsAutoMode"));
        }

        [Fact]
        public void TheHostSelectsStartsPausesResumesAndAbortsAJobAndIsToldOfEach()
        {
            JobReady();
            // Each run gets a lot id built from the current ticks, so the lot_data count at the
            // end counts only this run's row.
            string lot = "LOT" + DateTime.Now.Ticks;
            try
            {
                using (var events = new Events())
                {
                    // Passing the sequence as one string instead of a 25-entry slot list is
                    // refused with its length, and the host still gets PortPPSelectFailed.
                    Refused("PP-SELECT", "slot sequence parameter not valid, length is 1, should be 25", "1", "CJ9", "LOT9", new object[] { Sequence });
                    events.Host("PortPPSelectFailed", "JobID=CJ9", "PortID=1");

                    // Slots(0) puts the sequence in slot index 0 only, matching the default map
                    // with one wafer in that slot, and names the wafer W01.
                    Assert.True(Route.ExcuteCommand("PP-SELECT", new object[] { "1", "CJ1", lot, Slots(0), new object[] { "W01" } }, out string reason), reason);
                    events.Host("PortPPSelected", "LotID=" + lot, "JobID=CJ1", "PortID=1", "SequenceID=" + Sequence);
                    // PP-SELECT stamps the sequence and the lot on the wafer in LP1 slot index 0.
                    var wafer = Wafers.GetWafer(ModuleName.LP1, 0);
                    Assert.Equal(Sequence, wafer.SequenceName);
                    Assert.Equal(lot, wafer.LotId);
                    // Job ids must be unique: a second PP-SELECT with CJ1 is refused while CJ1
                    // exists.
                    Refused("PP-SELECT", "The same jobid CJ1 already exists, please re-enter the jobid", "1", "CJ1", "LOT1", Slots(0));

                    Assert.True(Route.ExcuteCommand("STARTJOB", new object[] { "CJ1" }, out reason), reason);
                    events.Host("PortJobStarted", "JobID=CJ1", "PortID=1", "SequenceID=" + Sequence);
                    // Pause is sent only after the job is AutoRunning.
                    Until(() => Sys("AutoRunning"), "auto running");
                    Assert.True(Route.ExcuteCommand("PAUSEJOB", new object[] { "CJ1" }, out reason), reason);
                    events.Host("PortJobPaused", "JobID=CJ1");
                    Assert.True(Route.ExcuteCommand("RESUMEJOB", new object[] { "CJ1" }, out reason), reason);
                    events.Host("PortJobResumed", "JobID=CJ1");
                    Assert.True(Route.ExcuteCommand("ABORTJOB", new object[] { "CJ1" }, out reason), reason);
                    events.Host("PortJobAborted", "LotID=" + lot, "JobID=CJ1", "PortID=1");
                    // After the abort the system goes back to AutoIdle, and the lot still leaves
                    // exactly one lot_data row.
                    Until(() => Sys("AutoIdle"), "auto idle once the job is gone");
                    Assert.Equal(1L, Convert.ToInt64(Db.Query("SELECT COUNT(*) FROM lot_data WHERE lot_id = @p0", lot).Rows[0][0]));
                }
            }
            finally
            {
                // JobDone aborts CJ1, leaves auto mode, takes the modules offline and unloads LP1,
                // even when an assertion fails.
                JobDone();
            }
        }

        [Fact]
        public void AJobCarriesItsWaferThroughTheLoadLockAndTmToThePmAndBackAndEndsComplete()
        {
            JobReady();
            string lot = "LOT" + DateTime.Now.Ticks;
            try
            {
                // The responders start before Events and Setting and are disposed last, so replies
                // and plant feedback keep coming until the checks in the block are done.
                using (new Answering())
                using (new Plant())
                using (var events = new Events())
                using (new Setting("LLB.Cooling.CoolingTime", 1))
                {
                    // Brings the modules online only once Answering and Plant are running, because
                    // going online and the moves that follow wait for their replies.
                    ModulesOnline();
                    Assert.True(Route.ExcuteCommand("PP-SELECT", new object[] { "1", "CJ1", lot, Slots(0), new object[] { "W01" } }, out string reason), reason);
                    var wafer = Wafers.GetWafer(ModuleName.LP1, 0);
                    Assert.True(Route.ExcuteCommand("STARTJOB", new object[] { "CJ1" }, out reason), reason);

                    // LP1 → EFEM robot → LLA → TM robot → PMA, the recipe, → LLB → LP1.
                    Until(() => Wafers.GetWafer(ModuleName.LLA, 0).InnerId == wafer.InnerId, "wafer in LLA", 20000, Diag);
                    // Each stage of the route gets up to 20 s, and Diag adds the RT's state to a
                    // timeout message. The wafer is followed by InnerId rather than by slot.
                    Until(() => Wafers.GetWafer(ModuleName.PMA, 0).InnerId == wafer.InnerId, "wafer in PMA", 20000, Diag);
                    Until(() => Wafers.GetWafer(ModuleName.LLB, 0).InnerId == wafer.InnerId, "wafer in LLB", 20000, Diag);
                    Until(() => Wafers.GetWafer(ModuleName.LP1, 0).InnerId == wafer.InnerId && Sys("AutoIdle"), "wafer back in its slot and the job done", 20000, Diag);
                    // The wafer has to be back in LP1 slot index 0 and marked Processed.
                    Assert.Equal(EnumWaferProcessStatus.Processed, Wafers.GetWafer(ModuleName.LP1, 0).ProcessState);

                    // The host events number the slot one-based: index 0 reads as SlotID=1.
                    events.Host("PortJobWaferStart", "JobID=CJ1", "SlotID=1");
                    events.Host("PMARecipeStart", "RecipeID=SysTestEtch", "LotID=" + lot);
                    events.Host("PMARecipeComplete", "RecipeID=SysTestEtch", "StationName=PMA", "LotID=" + lot);
                    events.Host("PortJobWaferEnd", "JobID=CJ1", "SlotID=1", "WaferProcessResult=1");
                    events.Host("PortJobFinished", "LotID=" + lot, "JobID=CJ1", "PortID=1");

                    // The wafer's InnerId as a string is the guid key of its wafer_data row, whose
                    // pj_data_guid leads to the pj_data row.
                    string id = wafer.InnerId.ToString();
                    var lotRow = Db.Query("SELECT end_time, completed_count FROM lot_data WHERE lot_id = @p0", lot).Rows[0];
                    Assert.False(lotRow.IsNull(0));
                    // The finished lot has an end time and a completed count of 1.
                    Assert.Equal(1, Convert.ToInt32(lotRow[1]));
                    var waferRow = Db.Query("SELECT lot_id, pj_data_guid FROM wafer_data WHERE guid = @p0", id).Rows[0];
                    Assert.Equal(lot, waferRow[0]);
                    Assert.False(Db.Query("SELECT process_end_time FROM pj_data WHERE guid = @p0", waferRow[1]).Rows[0].IsNull(0));
                    // The process row names the wafer by the id the host gave it.
                    var process = Db.Query("SELECT recipe_name, process_status, wafer_data_guid FROM process_data WHERE lot_id = @p0", lot).Rows[0];
                    Assert.Equal("SysTestEtch", process[0]);
                    Assert.Equal("Success", process[1]);
                    // The process row's wafer_data_guid holds W01, the host's id from PP-SELECT,
                    // not the wafer's InnerId.
                    Assert.Equal("W01", process[2]);
                }
            }
            finally
            {
                JobDone();
            }
        }

        [Fact]
        public void StopJobLetsTheWaferUnderwayFinishAndTakesNoMoreFromTheCarrier()
        {
            // The map has '1' in the first two places, so slots 0 and 1 each hold a wafer.
            JobReady("1100000000000000000000000");
            try
            {
                using (new Answering())
                using (new Plant())
                using (var events = new Events())
                using (new Setting("LLB.Cooling.CoolingTime", 1))
                {
                    ModulesOnline();
                    Assert.True(Route.ExcuteCommand("PP-SELECT", new object[] { "1", "CJ1", "LOT" + DateTime.Now.Ticks, Slots(0, 1), new object[] { "W01", "W02" } }, out string reason), reason);
                    // Both InnerIds are taken before the start so each wafer can be followed
                    // wherever it goes.
                    Guid first = Wafers.GetWafer(ModuleName.LP1, 0).InnerId, second = Wafers.GetWafer(ModuleName.LP1, 1).InnerId;
                    Assert.True(Route.ExcuteCommand("STARTJOB", new object[] { "CJ1" }, out reason), reason);
                    // Stop is sent only once the first wafer is in LLA, so one wafer is underway
                    // while the second still sits in the carrier.
                    Until(() => Wafers.GetWafer(ModuleName.LLA, 0).InnerId == first, "first wafer in LLA", 20000, Diag);

                    Assert.True(Route.ExcuteCommand("STOPJOB", new object[] { "CJ1" }, out reason), reason);
                    events.Saw("LP1 CJ1 job stop, 剩余wafer不再抓取");
                    // The first wafer must come back processed and the EFEM must be idle, giving
                    // it 30 s.
                    Until(() => Wafers.GetWafer(ModuleName.LP1, 0).InnerId == first && Wafers.GetWafer(ModuleName.LP1, 0).ProcessState == EnumWaferProcessStatus.Processed
                        && (string)DATA.Poll("EFEM.FsmState") == "Idle", "first wafer processed and back", 30000, Diag);
                    // The second wafer is not taken, and the job, whose second wafer is never
                    // processed, stays until it is aborted.
                    System.Threading.Thread.Sleep(1000);
                    // After a fixed one-second pause the second wafer is still in slot index 1,
                    // unprocessed, while the job stays AutoRunning.
                    Assert.Equal(second, Wafers.GetWafer(ModuleName.LP1, 1).InnerId);
                    Assert.NotEqual(EnumWaferProcessStatus.Processed, Wafers.GetWafer(ModuleName.LP1, 1).ProcessState);
                    Assert.True(Sys("AutoRunning"));
                }
            }
            finally
            {
                JobDone();
            }
        }

        [Fact]
        public void MoveWaferReturnWaferAndReturnAllWaferCarryTheWaferByTheEfemRobotAndBack()
        {
            // Uses the default map: one wafer in LP1 slot index 0.
            CarrierReady();
            try
            {
                using (new Answering())
                {
                    Guid wafer = Wafers.GetWafer(ModuleName.LP1, 0).InnerId;
                    // At requires the wafer there and the system Idle, so each step waits until
                    // the move has fully ended, not just until the tracker has moved the wafer.
                    bool At(ModuleName module) => Wafers.GetWafer(module, 0).InnerId == wafer && Sys("Idle");

                    // The arguments are source module and slot, destination module and slot, then
                    // values passed as given and the blade.
                    Assert.True(OP.DoOperation("System.MoveWafer", "LP1", 0, "EfemRobot", 0, false, 0, false, 0, "Blade1"));
                    Until(() => At(ModuleName.EfemRobot), "wafer moved to the EFEM robot");
                    Assert.True(Wafers.CheckNoWafer(ModuleName.LP1, 0));

                    Assert.True(OP.DoOperation("ReturnWafer", "EfemRobot", 0));
                    Until(() => At(ModuleName.LP1), "wafer returned to its slot");

                    Assert.True(OP.DoOperation("System.MoveWafer", "LP1", 0, "EfemRobot", 0, false, 0, false, 0, "Blade1"));
                    Until(() => At(ModuleName.EfemRobot), "wafer moved to the EFEM robot again");
                    // ReturnAllWafer is given empty module names.
                    Assert.True(OP.DoOperation("System.ReturnAllWafer", "", 0, "", 0));
                    // The return can finish before the ReturnAllWafer state is seen, so reaching
                    // LP1 also ends this wait.
                    Until(() => Sys("ReturnAllWafer") || At(ModuleName.LP1), "returning all");
                    Until(() => At(ModuleName.LP1), "all wafers returned and the system idle");
                }
            }
            finally
            {
                CarrierDone();
            }
        }

        [Fact]
        public void MoveWaferCarriesAWaferFromTheLoadPortThroughALoadLockToTheTmRobotAndBack()
        {
            CarrierReady();
            try
            {
                using (new Answering())
                using (new Plant())
                {
                    Guid wafer = Wafers.GetWafer(ModuleName.LP1, 0).InnerId;
                    bool At(ModuleName module) => Wafers.GetWafer(module, 0).InnerId == wafer && Sys("Idle");

                    // Going to the TM robot passes through a load lock, which needs Plant to move
                    // the doors and pressures. Each leg gets 20 s.
                    Assert.True(OP.DoOperation("System.MoveWafer", "LP1", 0, "TMRobot", 0, false, 0, false, 0, "Blade1"));
                    Until(() => At(ModuleName.TMRobot), "wafer moved to the TM robot", 20000, Diag);
                    Assert.True(OP.DoOperation("ReturnWafer", "TMRobot", 0));
                    Until(() => At(ModuleName.LP1), "wafer returned to its slot", 20000, Diag);
                }
            }
            finally
            {
                CarrierDone();
            }
        }

        /// <summary>
        /// Formats name=value for each polled item, for the timeout messages of the longer waits.
        /// </summary>
        private static string Diag() => string.Join(", ", new[] { "Rt.Status", "LLA.FsmState", "EFEM.FsmState", "LP1.Status", "TM.FsmState", "System.Wafers" }.Select(n => n + "=" + DATA.Poll(n)));

        /// <summary>
        /// While it lives, the chamber hardware follows the outputs: a door's feedback follows its
        /// open/close outputs, a load lock vents to atmosphere while its vent valve (or its purge
        /// valve alone) is open and is at the TM's vacuum while a pumping valve is open; the
        /// load-lock pumps run; PMA's door, heater lift, pumps and pendulum valve follow too.
        /// </summary>
        private sealed class Plant : IDisposable
        {
            /// <summary>
            /// Runs Follow on thread-pool threads every 50 ms, starting at once, for as long as the
            /// Plant lives.
            /// </summary>
            private readonly System.Threading.Timer _timer;
            private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;

            public Plant()
            {
                // These inputs are set once rather than followed: the robot-not-extended switches
                // for both load locks and the TM's vacuum sensor. The TM gauge is set to 5.
                foreach (var point in new[] { "TM.DI_EFEMROBOTNOTEXTENDLLA", "TM.DI_EFEMROBOTNOTEXTENDLLB", "TM.DI_TMROBOTNOTEXTENDLLA", "TM.DI_TMROBOTNOTEXTENDLLB", "TM.DI_TM_VAC_SENS" })
                    Plc.SetVariable(point, true);
                Plc.SetVariable("TM.AI_TMPressure_Gauge", 5f);
                _timer = new System.Threading.Timer(_ => Follow(), null, 0, 50);
            }

            /// <summary>
            /// True only when the PLC variable holds the boxed value true; null or any other value
            /// counts as off.
            /// </summary>
            private static bool On(string point) => Equals(Plc.GetVariable(point), true);

            private static void Follow()
            {
                // The feedback changes only while an open or close output is on. If both are on,
                // the door reads opened; if neither is, it keeps its last feedback.
                foreach (var door in new[] { "LLATSLITDOOR", "LLBTSLITDOOR", "LLAESLITDOOR", "LLBESLITDOOR" })
                {
                    if (On($"TM.DO_{door}_Open") || On($"TM.DO_{door}_Close"))
                    {
                        bool open = On($"TM.DO_{door}_Open");
                        Plc.SetVariable($"TM.DI_{door}_Opened", open);
                        Plc.SetVariable($"TM.DI_{door}_Closed", !open);
                    }
                }
                // PMA: its slit door as the TM's and its own sensors read it, its heater lift at
                // the position last asked for (the wafer-transfer switch at position 2), its dry
                // and turbo pumps running, its pendulum valve at the position it is sent.
                if (On("TM.DO_PMASlitDoor_Open") || On("TM.DO_PMASlitDoor_Close"))
                {
                    bool open = On("TM.DO_PMASlitDoor_Open");
                    foreach (var door in new[] { "TM.DI_PMASlitDoor", "PMA.DI_SlitDoor" })
                    {
                        Plc.SetVariable(door + "_Opened", open);
                        Plc.SetVariable(door + "_Closed", !open);
                    }
                }
                // FirstOrDefault yields 0 when no lift output is on, so the positions are left
                // alone. The lowest active output wins: if positions 2 and 4 are both on, lift is
                // 2, that input alone is set, and WaferTransferPosi is true.
                int lift = Enumerable.Range(1, 5).FirstOrDefault(i => On($"PMA.DO_HT_Lift_Go_Position{i}"));
                if (lift > 0)
                {
                    for (int i = 1; i <= 5; i++)
                        Plc.SetVariable($"PMA.DI_HT_Lift_Position{i}", i == lift);
                    Plc.SetVariable("PMA.DI_WaferTransferPosi", lift == 2);
                }
                // Answers the last O:, C: or R: message written to COM13 with A: followed by
                // 100000 for O:, 0 for C:, or the trimmed text after the prefix for R: ("R: 500"
                // gives "A:500"). The same reply is sent again every tick while that message is
                // the last one.
                string valve = DeviceLink.Get("COM13").WrittenMessages.LastOrDefault(m => m.StartsWith("O:") || m.StartsWith("C:") || m.StartsWith("R:"));
                if (valve != null)
                    DeviceLink.Get("COM13").Reply("A:" + (valve.StartsWith("O:") ? "100000" : valve.StartsWith("C:") ? "0" : valve.Substring(2).Trim()) + "\r\n");
                // COM11 and COM12 get the same fixed replies on every tick, whatever was written
                // to them.
                DeviceLink.Get("COM11").Reply("@00RUN_PARA123405607809010000123" + "\x00\x00\x40\x00\x00" + "0\r\n");
                DeviceLink.Get("COM12").Reply("MJ01PA032700\r");
                DeviceLink.Get("COM12").Reply("MJ01NN\r");
                // Each load lock gets its foreline gauge set and its own fixed pump reply on every
                // tick.
                foreach (var (ll, port) in new[] { ("LLA", "COM52"), ("LLB", "COM53") })
                {
                    Plc.SetVariable($"TM.AI_{ll}Foreline_Gauge", 10f);
                    DeviceLink.Get(port).Reply("@00RUN_PARA123405607809010000123" + "\x00\x00\x40\x00\x00" + "0\r\n");
                    // Purging while a pumping valve is open holds the pressure at the pumped level.
                    bool pump = On($"TM.DO_{ll}SOFTPUMP") || On($"TM.DO_{ll}FASTPUMP"), vent = On($"TM.DO_{ll}N2VENT") || On($"TM.DO_{ll}N2PURGE") && !pump;
                    if (vent || pump)
                    {
                        // With neither vent nor pump the gauge and sensors keep their last values.
                        Plc.SetVariable($"TM.AI_{ll}Pressure_Gauge", vent ? 760000f : 5f);
                        Plc.SetVariable($"TM.DI_{ll}_ATM_SENS", vent);
                        Plc.SetVariable($"TM.DI_{ll}_VAC_SENS", !vent);
                    }
                }
            }

            /// <summary>
            /// Timer.Dispose(WaitHandle) signals once every queued callback has ended, so no Follow
            /// call writes to the PLC after Dispose returns.
            /// </summary>
            public void Dispose()
            {
                using (var done = new System.Threading.ManualResetEvent(false))
                {
                    _timer.Dispose(done);
                    done.WaitOne();
                }
            }
        }

        /// <summary>
        /// While it lives, the EFEM controller completes each move and setting it is sent, and the
        /// TM robot each command, a move taking 400 ms.
        /// </summary>
        private sealed class Answering : IDisposable
        {
            /// <summary>
            /// The thread captures efem and robot as locals and advances them itself: each is the
            /// index of the next message it will answer.
            /// </summary>
            private readonly System.Threading.Thread _thread;
            /// <summary>
            /// Set by Dispose on the test thread and read by the loop, hence volatile.
            /// </summary>
            private volatile bool _stop;

            public Answering()
            {
                // The counts are taken at construction, so messages written before the Answering
                // existed are never answered.
                int efem = Efem.WrittenMessages.Count, robot = Robot.WrittenMessages.Count;
                _thread = new System.Threading.Thread(() =>
                {
                    while (!_stop)
                    {
                        var written = Efem.WrittenMessages;
                        for (; efem < written.Count; efem++)
                        {
                            // A MOV: or SET: message is answered with INF: and its text after the
                            // four-character prefix: "MOV:LOAD/P1;" gets "INF:LOAD/P1;". A MOV:
                            // reply waits 400 ms first. GET: and other messages are passed over.
                            string message = written[efem].TrimEnd('\r');
                            // A move takes longer than the system's 200 ms tick, as the robot's do.
                            if (message.StartsWith("MOV:"))
                                System.Threading.Thread.Sleep(400);
                            if (message.StartsWith("MOV:") || message.StartsWith("SET:"))
                                Efem.Reply("INF:" + message.Substring(4) + "\r");
                        }
                        // Every new TM robot message, whatever its text, is answered with _RDY
                        // after 400 ms, one at a time.
                        for (; robot < Robot.WrittenMessages.Count; robot++)
                        {
                            System.Threading.Thread.Sleep(400);
                            Robot.Reply("_RDY\r\n");
                        }
                        System.Threading.Thread.Sleep(20);
                    }
                }) { IsBackground = true };
                _thread.Start();
            }

            public void Dispose()
            {
                // Join waits for the current pass to end, which can include the 400 ms waits for
                // each message still pending.
                _stop = true;
                _thread.Join();
            }
        }

        [Fact]
        public void TheTmCycleCarriesAWaferFromTheFirstLoadLockThroughThePmToTheLastAndTheSeOperationsGoWhereTheKeplerTableSends()
        {
            Idle();
            using (new Answering())
            using (new Plant())
            using (var events = new Events())
            {
                // PMA and both load locks are set at the TM's vacuum before the cycle starts.
                foreach (var (point, value) in new (string, object)[] { ("PMA.DI_SensorVacSwitch", true), ("PMA.AI_Chamber_Pressure", 5f), ("TM.DI_TMROBOTNOTEXTENDPMA", true),
                    ("TM.AI_LLAPressure_Gauge", 5f), ("TM.DI_LLA_VAC_SENS", true), ("TM.AI_LLBPressure_Gauge", 5f), ("TM.DI_LLB_VAC_SENS", true) })
                    Input(point, value);
                // The load-lock pumps report running only through Plant's replies on COM52 and
                // COM53.
                Until(() => Equals(DATA.Poll("LLA.PumpIsRunning"), true) && Equals(DATA.Poll("LLB.PumpIsRunning"), true), "load-lock pumps running");
                Assert.True(OP.DoOperation("CreateWafer", "LLA", 0));
                Guid wafer = Wafers.GetWafer(ModuleName.LLA, 0).InnerId;
                // The cycle gets the route as a module array and a count of 1, so it ends after a
                // single pass with CycleIndex at 1.
                Assert.True(OP.DoOperation("TMCycle.Start", new[] { "LLA", "PMA", "LLB" }, 1));
                Until(() => Sys("Running"), "TM cycle running");
                // Auto mode is refused while the TM cycle is Running.
                Assert.False(OP.DoOperation("System.SetAutoMode"));
                Until(() => Wafers.GetWafer(ModuleName.PMA, 0).InnerId == wafer, "wafer in PMA", 20000, Diag);
                Until(() => Wafers.GetWafer(ModuleName.LLB, 0).InnerId == wafer && Sys("Idle"), "wafer in LLB and the cycle ended", 20000, Diag);
                Assert.Equal(1, DATA.Poll("TMCycle.CycleIndex"));
                // Clears LLB so the SE operations that follow find no tracked wafer.
                Assert.True(OP.DoOperation("DeleteWafer", "LLB", 0));

                // The SE names post the SE messages: job creation and start are taken in Idle, the
                // SE abort and the SE cycle's stop only while an SE job or cycle runs; the SE cycle
                // runs the dispatcher, which has no job and ends.
                Assert.True(OP.DoOperation("System.CreateSEJob", new Dictionary<string, object>()));
                // Creating an SE job with an empty dictionary and starting SE1 are both taken in
                // Idle.
                Assert.True(OP.DoOperation("System.StartSEJob", "SE1"));
                Assert.False(OP.DoOperation("System.SEAbort"));
                Assert.False(OP.DoOperation("System.StopSECycle"));
                foreach (string msg in new[] { "SEAbort", "StopSECycle" })
                    events.Saw("System is in Idle state，can not do " + msg);
                // SE.AbortJob reports success, yet the event says the job was rejected because SE1
                // was not found.
                Assert.True(OP.DoOperation("SE.AbortJob", "SE1"));
                events.Saw("abort job rejected, not found job with id SE1");
                Assert.True(OP.DoOperation("System.ReturnAllSEWafer"), Diag());
                // Taken once the return, which has nothing to return, has ended on its tick.
                Until(() => OP.DoOperation("System.SETMCycle"), "SE cycle taken", 5000, Diag);
                // The wait before this line keeps posting System.SETMCycle until it is taken. This
                // fixed pause comes before the wait for Idle, which would otherwise be met at once
                // if the state had not yet changed.
                System.Threading.Thread.Sleep(500);
                Until(() => Sys("Idle"), "SE cycle ended", 5000, Diag);
            }
        }

        /// <summary>
        /// Used as the .seq file name, as the slot entries in PP-SELECT and as the SequenceID in
        /// host events.
        /// </summary>
        private const string Sequence = "SysTestSeq";

        /// <summary>The host's slot list: the sequence in the given slots, blank elsewhere.</summary>
        private static object[] Slots(params int[] slots) =>
            Enumerable.Range(0, SC.GetValue<int>("EFEM.LoadPort.SlotNumber")).Select(i => (object)(slots.Contains(i) ? Sequence : "")).ToArray();

        /// <summary>Idle, with a carrier loaded and mapped on LP1 (by default a wafer in its slot 1 only).</summary>
        private static void CarrierReady(string map = "1000000000000000000000000")
        {
            // Idle first, because loading and mapping are issued from an idle system.
            Idle();
            // Reports LP1's carrier. The 2C0 form sent in CarrierDone takes it away again, and
            // LOAD is then refused for lack of a carrier, as the host load-port test shows for
            // LP2.
            Efem.Reply("EVT:SYSSTATUS/P1/2C1/0;\r");
            // Clearing lets the waits below match only this load and this mapping.
            Efem.ClearWritten();
            Assert.True(OP.DoOperation("LP1.Load"));
            Until(() => Efem.WrittenMessages.Contains("MOV:LOAD/P1;\r"), "load written");
            Efem.Reply("INF:LOAD/P1;\r");
            Until(() => (bool)DATA.Poll("LP1.IsLoaded") && (string)DATA.Poll("LP1.Status") == "Idle" && IsEfem("Idle"), "LP1 loaded");
            Assert.True(OP.DoOperation("LP1.Map"));
            Until(() => Efem.WrittenMessages.Contains("MOV:MAPPING/P1;\r"), "map written");
            // The map has one character per slot, and '1' puts a wafer in that slot: the default
            // gives one wafer in slot index 0. The map event has to come before the INF that ends
            // the mapping.
            Efem.Reply("EVT:MOTNTYP/P1/" + map + ";\r");
            Efem.Reply("INF:MAPPING/P1;\r");
            Until(() => (bool)DATA.Poll("LP1.IsMapped") && IsEfem("Idle"), "LP1 mapped");

        }

        /// <summary>
        /// Idle, then a carrier loaded on LP1 with the given slot map, the sequence (LLA,
        /// PMA with its recipe, LLB) and recipe files, PMA online, and auto mode.
        /// </summary>
        private static void JobReady(string map = "1000000000000000000000000")
        {
            // Builds on CarrierReady, so JobDone has to undo both.
            CarrierReady(map);
            Assert.True(Singleton<RecipeFileManager>.Instance.SaveRecipe("PMA", "Process", "SysTestEtch", OneSecondRecipe(), false, false));
            // The sequence is written under Recipes relative to the working directory. It sends
            // the wafer through LLA, PMA with SysTestEtch, and then LLB.
            Directory.CreateDirectory(Path.Combine("Recipes", "Sequence"));
            File.WriteAllText(Path.Combine("Recipes", "Sequence", Sequence + ".seq"),
                "<Sequence LLInOutPath=\"AInBOut\"><Step Module=\"LLA\" /><Step Module=\"PMA\" PMARecipe=\"SysTestEtch\" /><Step Module=\"LLB\" /></Sequence>");
            // PMA must be online and the system in AutoIdle before PP-SELECT is taken.
            Assert.True(OP.DoOperation("PMA.PM_LineOn"));
            Until(() => (bool)DATA.Poll("PMA.IsOnline"), "PMA online");
            Assert.True(OP.DoOperation("System.SetAutoMode"));
            Until(() => Sys("AutoIdle"), "auto idle");
        }

        /// <summary>
        /// PMA and LLB at the TM's vacuum, PMA's door closed, its pump-down and recipe interlocks
        /// made and the TM robot out of it; TM, the load locks and the EFEM online.
        /// </summary>
        private static void ModulesOnline()
        {
            // PMA at vacuum with its interlocks, lid and foreline set, and LLB at vacuum. Input
            // fails the test on any point the PLC rejects.
            foreach (var (point, value) in new (string, object)[] { ("PMA.DI_SensorVacSwitch", true), ("PMA.AI_Chamber_Pressure", 5f), ("TM.DI_TMROBOTNOTEXTENDPMA", true),
                ("PMA.DI_GeneratorInterlock", true), ("PMA.DI_TopLid_Closed", true), ("PMA.AI_Foreline_Pressure", 100f), ("TM.AI_LLBPressure_Gauge", 5f), ("TM.DI_LLB_VAC_SENS", true) })
                Input(point, value);
            // Each online request is asserted, with the module name as the failure message.
            foreach (var module in new[] { "TM", "LLA", "LLB" })
                Assert.True(OP.DoOperation(module + ".Online"), module);
            Assert.True(OP.DoOperation("EFEM.Online", true));
        }

        /// <summary>PMA's recipe: one step of one second holding the chamber at 50 with no gas.</summary>
        private static string OneSecondRecipe()
        {
            // Starts from the default process recipe that RecipeUnity creates and edits its JSON.
            var recipe = Newtonsoft.Json.Linq.JObject.Parse(RecipeUnity.CreateRecipe(JetChamber.JetPM2, RecipeType.Process, "SysTestEtch", "admin"));
            // Only the first step is edited. It gets StepNo 1 and a Time of 1.
            var step = (Newtonsoft.Json.Linq.JObject)recipe["Steps"][0];
            var units = (Newtonsoft.Json.Linq.JArray)step["LstUnit"];
            // The heater units are collected into a list before being removed, so the array is not
            // changed while it is being enumerated.
            units.Where(u => (string)u["UnitName"] == "HeaterUnit").ToList().ForEach(u => u.Remove());
            foreach (var unit in units.Where(u => (string)u["UnitName"] == "ControlPressureUnit"))
            {
                // The pressure mode is stored as its integer value, with a start value of 50.
                unit["PressureUnitMode"] = (int)PressureUnitMode.ChamberPressure;
                unit["StartValue"] = 50;
            }
            step["StepNo"] = 1;
            step["Time"] = 1;
            return recipe.ToString();
        }

        /// <summary>Back to manual mode with PMA offline and LP1 unloaded and empty.</summary>
        private static void JobDone()
        {
            // The result is ignored so JobDone works whether or not CJ1 still exists.
            Route.ExcuteCommand("ABORTJOB", new object[] { "CJ1" }, out _);
            // Waits for the job to leave AutoRunning before asking for manual mode.
            Until(() => !Sys("AutoRunning"), "the job gone");
            OP.DoOperation("System.SetManualMode");
            Until(() => Sys("Idle"), "manual idle");
            // These results are ignored as well, so cleanup carries on to the unload whatever
            // state a failed test left behind.
            OP.DoOperation("PMA.PM_LineOff");
            foreach (var module in new[] { "TM", "LLA", "LLB" })
                OP.DoOperation(module + ".Offline");
            OP.DoOperation("EFEM.Online", false);
            CarrierDone();
        }

        /// <summary>LP1 unloaded, its carrier gone and its slots empty.</summary>
        private static void CarrierDone()
        {
            // Clearing lets the wait below match only this unload.
            Efem.ClearWritten();
            // Waits for LP1 to be Idle before the unload is asked for.
            Until(() => (string)DATA.Poll("LP1.Status") == "Idle", "LP1 idle");
            Assert.True(OP.DoOperation("LP1.Unload"));
            Until(() => Efem.WrittenMessages.Contains("MOV:UNLD/P1;\r"), "unload written");
            Efem.Reply("INF:UNLD/P1;\r");
            Until(() => !(bool)DATA.Poll("LP1.IsLoaded") && (string)DATA.Poll("LP1.Status") == "Idle" && IsEfem("Idle"), "LP1 unloaded");
            // Takes the carrier away after the unload, the reverse of the event sent in
            // CarrierReady.
            Efem.Reply("EVT:SYSSTATUS/P1/2C0/0;\r");
            // Removes any tracked wafer in slots 0 to 24. Deleting from an empty slot reports
            // success.
            for (int slot = 0; slot < 25; slot++)
                OP.DoOperation("DeleteWafer", "LP1", slot);
        }

        /// <summary>Brings the system to Idle with System.Home, answering every module's home.</summary>
        private static void Idle()
        {
            // Returns at once when already Idle, so repeated calls do not home again.
            if (Sys("Idle"))
                return;
            // The EFEM has to be in Init with the written lists cleared, so that AnswerHomes waits
            // only for the new home messages.
            EfemToInit();
            Assert.True(OP.DoOperation("System.Home"));
            AnswerHomes();
            // A full home gets 10 s.
            Until(() => Sys("Idle"), "system idle", 10000);
        }

        private static void EfemToInit()
        {
            // INF:INI is what brings the EFEM to Init.
            Efem.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            Efem.ClearWritten();
            Robot.ClearWritten();
        }

        /// <summary>
        /// The inputs and replies the modules' homes wait for: doors and lids closed, the TM and its
        /// pump, the EFEM's home sequence, the TM robot's home.
        /// </summary>
        private static void AnswerHomes()
        {
            // Every door named here reads closed: _Opened false and _Closed true.
            foreach (var door in new[] { "TM.DI_LLATSLITDOOR", "TM.DI_LLBTSLITDOOR", "TM.DI_LLAESLITDOOR", "TM.DI_LLBESLITDOOR", "TM.DI_PMASlitDoor", "TM.DI_PMBSlitDoor", "TM.DI_PMCSlitDoor", "TM.DI_PMDSlitDoor", "PMA.DI_SlitDoor", "PMB.DI_ATMDoorCylinder" })
            {
                Input(door + "_Opened", false);
                Input(door + "_Closed", true);
            }
            foreach (var lid in new[] { "TM.DI_ALID_Closed", "TM.DI_LLALID_Closed", "TM.DI_LLBLID_Closed" })
                Input(lid, true);
            // Sends one fixed reply on COM51 for the TM's pump.
            DeviceLink.Get("COM51").Reply("@00RUN_PARA123405607809010000123" + "\x00\x00\x40\x00\x00" + "0\r\n");
            AnswerEfemHome();
            // The TM robot's home is answered only after HOME ALL has been written.
            Until(() => Robot.WrittenMessages.Contains("HOME ALL\r\n"), "TM robot home");
            Robot.Reply("_RDY\r\n");
            // The EFEM and the TM get 8 s to reach Idle.
            Until(() => IsEfem("Idle") && (string)DATA.Poll("TM.FsmState") == "Idle", "EFEM and TM homed", 8000);
        }

        /// <summary>
        /// Compares the RT's overall state by exact string.
        /// </summary>
        private static bool Sys(string state) => (string)DATA.Poll("Rt.Status") == state;

        /// <summary>
        /// Asserts that the PLC took the value, with the point name as the failure message, so a
        /// misspelled point fails the test.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Singleton<TwincatAdoObjectManager>.Instance.SetVariable(point, value), point);

        [Fact]
        public void HostLoadPortCommandsDriveTheLoadPortTheyNumber()
        {
            // Only the EFEM is homed here, not the whole system.
            Efem.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            Efem.ClearWritten();
            Assert.True(OP.DoOperation("EFEM.HomeAll"));
            AnswerEfemHome();
            Until(() => IsEfem("Idle"), "EFEM homed");
            // Places a carrier on LP2 so LOAD is taken.
            Efem.Reply("EVT:SYSSTATUS/P2/2C1/0;\r");

            Host("LOAD", "MOV:LOAD/P2;", "INF:LOAD/P2;", "2");
            Until(() => (bool)DATA.Poll("LP2.IsLoaded"), "LP2 loaded");
            // The carrier id comes from the GET reply: CAR001 is read, then WRITEID sets CAR002
            // and the reply confirms it.
            Host("READID", "GET:CIDR/P2;", "INF:CIDR/P2/CAR001;", "2");
            Until(() => (string)DATA.Poll("LP2.CarrierId") == "CAR001", "LP2 carrier id read");
            Host("WRITEID", "SET:CIDR/P2/CAR002;", "INF:CIDR/P2/CAR002;", "2", "CAR002");
            Until(() => (string)DATA.Poll("LP2.CarrierId") == "CAR002", "LP2 carrier id written");
            // The MAPCASSETTE reply passed here is the map event, and the INF that ends the
            // mapping follows.
            Host("MAPCASSETTE", "MOV:MAPPING/P2;", "EVT:MOTNTYP/P2/1000000000000000000000000;", "2");
            Efem.Reply("INF:MAPPING/P2;\r");
            Until(() => (bool)DATA.Poll("LP2.IsMapped") && IsEfem("Idle"), "LP2 mapped");
            Assert.True(Wafers.CheckHasWafer(ModuleName.LP2, 0));
            // Clears the mapped wafer so LP2 is empty when it unloads.
            OP.DoOperation("DeleteWafer", "LP2", 0);
            Host("UNLOAD", "MOV:UNLD/P2;", "INF:UNLD/P2;", "2");
            Until(() => !(bool)DATA.Poll("LP2.IsLoaded"), "LP2 unloaded");

            Efem.Reply("EVT:SYSSTATUS/P2/2C0/0;\r");
            // With the carrier taken away, LOAD is refused because no carrier is found.
            Refused("LOAD", "LP2 not found carrier, can not load", "2");
        }

        /// <summary>
        /// Works only for LP2, whose Idle state it waits for. It clears the written list, sends the
        /// host command and asserts it is taken, waits for the exact text plus CR, then injects the
        /// reply.
        /// </summary>
        private static void Host(string command, string written, string reply, params object[] args)
        {
            Until(() => (string)DATA.Poll("LP2.Status") == "Idle", "LP2 idle before " + command);
            Efem.ClearWritten();
            Assert.True(Route.ExcuteCommand(command, args, out string reason), reason);
            Until(() => Efem.WrittenMessages.Contains(written + "\r"), written);
            Efem.Reply(reply + "\r");
        }

        private static void AnswerEfemHome()
        {
            // The four exchanges are answered in this order, each only after its command has been
            // written.
            foreach (var (command, reply) in new[] { ("SET:ERROR/CLEAR;", "INF:ERROR/CLEAR;"), ("MOV:HOMING/ALL;", "INF:HOMING/ALL;"), ("MOV:SONSR/ALL;", "INF:SONSR/ALL;"), ("GET:WFCHK/TRACK;", "INF:WFCHK/TRACK/000;") })
            {
                Until(() => Efem.WrittenMessages.Contains(command + "\r"), command);
                Efem.Reply(reply + "\r");
            }
        }

        private static bool IsEfem(string state) => (string)DATA.Poll("EFEM.FsmState") == state;

        /// <summary>
        /// The condition is checked before any wait, so a condition already met returns at once.
        /// Otherwise it is polled every 20 ms, up to 5 s by default.
        /// </summary>
        private static void Until(Func<bool> condition, string what, int timeoutMs = 5000, Func<string> state = null)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("Timed out waiting for " + what + "; " + (state?.Invoke() ?? "") + "; written: " + string.Join(" | ", Efem.WrittenMessages));
                System.Threading.Thread.Sleep(20);
            }
        }

        private static void Refused(string command, string reason, params object[] args)
        {
            // The command must be refused and the reason must match exactly; the command name is
            // the failure message.
            Assert.False(Route.ExcuteCommand(command, args, out string given), command);
            Assert.Equal(reason, given);
        }

        /// <summary>The events raised while it lives (the log's warnings and alarms, host events).</summary>
        private sealed class Events : IDisposable
        {
            /// <summary>
            /// Host and Saw enumerate the queue while the handler may still be adding events to it.
            /// </summary>
            private readonly ConcurrentQueue<EventItem> _seen = new ConcurrentQueue<EventItem>();

            /// <summary>
            /// Only events fired after construction are captured.
            /// </summary>
            public Events() => Singleton<EventManager>.Instance.FireEvent += _seen.Enqueue;

            /// <summary>
            /// A delegate made from the same method and target is equal to the subscribed one, so
            /// this removes the handler.
            /// </summary>
            public void Dispose() => Singleton<EventManager>.Instance.FireEvent -= _seen.Enqueue;

            /// <summary>An event to the host of the name, with the data values given as "key=value".</summary>
            public void Host(string name, params string[] data)
            {
                // Matches an event by name when every given "key=value" equals one of its DVID
                // pairs: "JobID=CJ1" matches the key JobID with a value that prints as CJ1. With
                // no data given, any event of that name matches.
                bool Seen() => _seen.Any(e => e.EventEnum == name && data.All(d => e.DVID != null && e.DVID.Any(kv => kv.Key + "=" + kv.Value == d)));
                var watch = Stopwatch.StartNew();
                // Waits up to 3 s, then checks once more and lists every captured event on
                // failure.
                while (!Seen() && watch.ElapsedMilliseconds < 3000)
                    System.Threading.Thread.Sleep(20);
                Assert.True(Seen(), name + " " + string.Join(",", data) + " not seen in: " + string.Join(" | ", _seen.Select(e => e.EventEnum + " " + string.Join(",", e.DVID?.Select(kv => kv.Key + "=" + kv.Value) ?? new string[0]))));
            }

            /// <summary>
            /// Matches the description exactly. Events captured before the call also count, since
            /// the queue is never emptied.
            /// </summary>
            public void Saw(string description)
            {
                var watch = Stopwatch.StartNew();
                while (!_seen.Any(e => e.Description == description) && watch.ElapsedMilliseconds < 3000)
                    System.Threading.Thread.Sleep(20);
                Assert.True(_seen.Any(e => e.Description == description), description + " not seen in: " + string.Join(" | ", _seen.Select(e => e.Description)));
            }
        }
    }
}
