using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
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
        private static DeviceLink Robot => DeviceLink.Get(SC.GetStringValue("TM.IPAddress"));
        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;
        private static WaferManager Wafers => Singleton<WaferManager>.Instance;

        public TmModuleTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void HomeHomesTheRobotClosesTheDoorsAndWaitsForTheTmPump()
        {
            Doors();
            Input("TM.DI_ALID_Closed", true);
            Robot.ClearWritten();
            Assert.True(OP.DoOperation("TM.Home"));
            Answer("HOME ALL", "_RDY");
            Until(() => Equals(Plc.GetVariable("TM.DO_PMASlitDoor_Close"), true), "PM doors closed");
            Until(() => Equals(DATA.Poll("TM.Home.StepNo"), 3), "pump check");
            Pump("COM51", true);
            Until(() => Tm("Idle"), "TM idle");
        }

        /// <summary>The Sky dry pump's status reply: bit 6 of the run status byte is the pump on.</summary>
        private static void Pump(string port, bool on) =>
            DeviceLink.Get(port).Reply("@00RUN_PARA123405607809010000123" + (on ? "\x00\x00\x40\x00\x00" : "\x00\x00\x00\x00\x00") + "0\r\n");

        private static void Doors()
        {
            foreach (var door in new[] { "LLATSLITDOOR", "LLBTSLITDOOR", "PMASlitDoor", "PMBSlitDoor", "PMCSlitDoor", "PMDSlitDoor" })
            {
                Input($"TM.DI_{door}_Opened", false);
                Input($"TM.DI_{door}_Closed", true);
            }
        }

        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        private static bool Tm(string state) => (string)DATA.Poll("TM.FsmState") == state;

        private static void Answer(string command, string reply)
        {
            Until(() => Robot.WrittenMessages.Contains(command + "\r\n"), command + " written");
            Robot.Reply(reply + "\r\n");
        }

        private static void Until(Func<bool> condition, string what, int timeoutMs = 3000)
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
