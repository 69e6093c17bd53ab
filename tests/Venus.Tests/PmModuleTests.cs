using System;
using System.Diagnostics;
using System.Threading;
using MECF.Framework.Common.Twincat;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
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
        public PmModuleTests() => RtBoot.Start();

        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;

        private static bool Until(Func<bool> ok, int ms = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!ok() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return ok();
        }

        private static string State(string pm) => DATA.Poll($"{pm}.FsmState")?.ToString();

        private static void Becomes(string pm, string state, int ms = 3000) =>
            Assert.True(Until(() => State(pm) == state, ms), $"{pm} is {State(pm)}, not {state}");

        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        /// <summary>Closes the chamber's slit door as its feedback inputs tell (JetPM1 has none).</summary>
        private static void DoorClosed(string pm)
        {
            string door = pm == "PMA" ? "SlitDoor" : pm == "PMB" ? "ATMDoorCylinder" : null;
            if (door == null)
                return;
            Input($"{pm}.DI_{door}_Opened", false);
            Input($"{pm}.DI_{door}_Closed", true);
        }

        [Theory]
        [InlineData("PMA")]
        [InlineData("PMB")]
        [InlineData("PMC")]
        public void HomeEndsIdleOnceTheChamberIsReady(string pm)
        {
            DoorClosed(pm);
            Assert.True(OP.DoOperation($"{pm}.Home"));
            Becomes(pm, "Idle");
        }
    }
}
