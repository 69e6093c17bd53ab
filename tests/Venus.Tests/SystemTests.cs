using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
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
        private static DeviceLink Efem => DeviceLink.Get(SC.GetStringValue("EFEM.IPAddress"));

        public SystemTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void ACommandWithNoEntryInTheCurrentStateIsRefusedWithRouteManagersReason()
        {
            Assert.Equal("Init", DATA.Poll("Rt.Status"));
            using (var events = new Events())
            {
                Assert.False(OP.DoOperation("System.SetAutoMode"));
                Assert.False(OP.DoOperation("System.CassetteLeave"));
                Assert.False(OP.DoOperation("System.ResetIdleCleanTime", "PMA"));
                Assert.False(OP.DoOperation("System.MoveWafer", "LP1", 0, "PMA", 0, false, 0, false, 0, "Blade1"));
                Assert.False(Route.ExcuteCommand("STARTJOB", new object[] { "CJ1" }, out _));

                events.Saw("System is in Init state，can not do SetAutoMode");
                events.Saw("System is in Init state，can not do CassetteLeave");
                events.Saw("System is in Init state，can not do ResetIdleCleanTime");
                events.Saw("System is in Init state，can not do MoveWafer");
                events.Saw("System is in Init state，can not do StartEAPJob");
            }
            Assert.Equal("Init", DATA.Poll("Rt.Status"));
        }

        [Fact]
        public void AWaferOperationNamingAModuleOrSlotThatIsNotThereIsRefused()
        {
            using (var events = new Events())
            {
                Assert.False(OP.DoOperation("CreateWafer", "PMD", 0));
                Assert.False(OP.DoOperation("CreateWafer", "PMA", 1));
                Assert.False(OP.DoOperation("DeleteWafer", "PMD", 0));
                Assert.False(OP.DoOperation("System.MoveWafer", "PMX", 0, "LP1", 0, false, 0, false, 0, "Blade1"));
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
            OP.DoOperation("DeleteWafer", "PMA", 0);

            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
            Assert.True(Wafers.CheckHasWafer(ModuleName.PMA, 0));
            var wafer = Wafers.GetWafer(ModuleName.PMA, 0);
            Assert.Equal(WaferStatus.Process, wafer.Status);
            Assert.True(OP.DoOperation("CreateWafer", "PMA", 0));
            Assert.Same(wafer, Wafers.GetWafer(ModuleName.PMA, 0));

            Assert.True(OP.DoOperation("System.SetWaferSize", "PMA", "4"));
            Assert.Equal(WaferSize.WS4, Wafers.GetWafer(ModuleName.PMA, 0).Size);
            Assert.True(OP.DoOperation("System.SetWaferSize", "PMA", "8"));
            Assert.Equal(WaferSize.WS4, Wafers.GetWafer(ModuleName.PMA, 0).Size);

            Assert.True(OP.DoOperation("DeleteWafer", "PMA", 0));
            Assert.True(Wafers.CheckNoWafer(ModuleName.PMA, 0));
            Assert.True(OP.DoOperation("DeleteWafer", "PMA", 0));
        }

        [Fact]
        public void IsModuleInstalledAndMachineParameterSetAnswerFromAndWriteTheSettings()
        {
            Assert.True(OP.DoOperation("System.IsModuleInstalled", ModuleName.PMC));
            Assert.False(OP.DoOperation("System.IsModuleInstalled", ModuleName.PMD));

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
            Refused("PP-SELECT", "System is not in Auto,cannot create job", "1", "CJ1", "LOT1", new object[] { "Seq" });
            Refused("LOAD", "x is invalid data", "x");
            Refused("LOAD", "LP4 is null", "4");
            Refused("UNLOAD", "LP4 is null", "4");
            Refused("READID", "x is invalid data", "x");
            Refused("WRITEID", "LP4 is null", "4", "CAR1");
            Refused("MAPCASSETTE", "LP4 is null", "4");
            Refused("STOPJOB", "stop job rejected, not found job with id CJX", "CJX");
            Refused("ABORTJOB", "abort job rejected, not found job with id CJX", "CJX");
            Refused("PAUSEJOB", "pause job rejected, not found job with id CJX", "CJX");
            Refused("RESUMEJOB", "resume job rejected, not found job with id CJX", "CJX");
            Refused("DCMMODECHANGE", "");
            Refused("DCMMODECHANGE", "", "1");
            Refused("DCMMODECHANGE", "", "4");
        }

        [Fact]
        public void HomeStartsTheModulesHomesAndAbortReturnsTheSystemToInit()
        {
            Efem.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            Efem.ClearWritten();

            Assert.True(OP.DoOperation("System.Home"));
            Until(() => (string)DATA.Poll("Rt.Status") == "Homing", "system homing");
            AnswerEfemHome();
            Until(() => IsEfem("Idle"), "EFEM homed by the system home");
            Assert.False(OP.DoOperation("System.Home"));

            Assert.True(OP.DoOperation("System.Abort"));
            Until(() => (string)DATA.Poll("Rt.Status") == "Init", "system back in Init");
            Assert.True((bool)DATA.Poll("System.IsIdle"));
            Assert.False((bool)DATA.Poll("System.IsBusy"));
        }

        [Fact]
        public void HostLoadPortCommandsDriveTheLoadPortTheyNumber()
        {
            Efem.Reply("INF:INI;\r");
            Until(() => IsEfem("Init"), "EFEM Init");
            Efem.ClearWritten();
            Assert.True(OP.DoOperation("EFEM.HomeAll"));
            AnswerEfemHome();
            Until(() => IsEfem("Idle"), "EFEM homed");
            Efem.Reply("EVT:SYSSTATUS/P2/2C1/0;\r");

            Host("LOAD", "MOV:LOAD/P2;", "INF:LOAD/P2;", "2");
            Until(() => (bool)DATA.Poll("LP2.IsLoaded"), "LP2 loaded");
            Host("READID", "GET:CIDR/P2;", "INF:CIDR/P2/CAR001;", "2");
            Until(() => (string)DATA.Poll("LP2.CarrierId") == "CAR001", "LP2 carrier id read");
            Host("WRITEID", "SET:CIDR/P2/CAR002;", "INF:CIDR/P2/CAR002;", "2", "CAR002");
            Until(() => (string)DATA.Poll("LP2.CarrierId") == "CAR002", "LP2 carrier id written");
            Host("MAPCASSETTE", "MOV:MAPPING/P2;", "EVT:MOTNTYP/P2/1000000000000000000000000;", "2");
            Efem.Reply("INF:MAPPING/P2;\r");
            Until(() => (bool)DATA.Poll("LP2.IsMapped") && IsEfem("Idle"), "LP2 mapped");
            Assert.True(Wafers.CheckHasWafer(ModuleName.LP2, 0));
            OP.DoOperation("DeleteWafer", "LP2", 0);
            Host("UNLOAD", "MOV:UNLD/P2;", "INF:UNLD/P2;", "2");
            Until(() => !(bool)DATA.Poll("LP2.IsLoaded"), "LP2 unloaded");

            Efem.Reply("EVT:SYSSTATUS/P2/2C0/0;\r");
            Refused("LOAD", "LP2 not found carrier, can not load", "2");
        }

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
            foreach (var (command, reply) in new[] { ("SET:ERROR/CLEAR;", "INF:ERROR/CLEAR;"), ("MOV:HOMING/ALL;", "INF:HOMING/ALL;"), ("MOV:SONSR/ALL;", "INF:SONSR/ALL;"), ("GET:WFCHK/TRACK;", "INF:WFCHK/TRACK/000;") })
            {
                Until(() => Efem.WrittenMessages.Contains(command + "\r"), command);
                Efem.Reply(reply + "\r");
            }
        }

        private static bool IsEfem(string state) => (string)DATA.Poll("EFEM.FsmState") == state;

        private static void Until(Func<bool> condition, string what, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("Timed out waiting for " + what + "; written: " + string.Join(" | ", Efem.WrittenMessages));
                System.Threading.Thread.Sleep(20);
            }
        }

        private static void Refused(string command, string reason, params object[] args)
        {
            Assert.False(Route.ExcuteCommand(command, args, out string given), command);
            Assert.Equal(reason, given);
        }

        /// <summary>The events raised while it lives (the log's warnings and alarms, host events).</summary>
        private sealed class Events : IDisposable
        {
            private readonly ConcurrentQueue<EventItem> _seen = new ConcurrentQueue<EventItem>();

            public Events() => Singleton<EventManager>.Instance.FireEvent += _seen.Enqueue;

            public void Dispose() => Singleton<EventManager>.Instance.FireEvent -= _seen.Enqueue;

            public void Saw(string description) =>
                Assert.True(_seen.Any(e => e.Description == description), description + " not seen in: " + string.Join(" | ", _seen.Select(e => e.Description)));
        }
    }
}
