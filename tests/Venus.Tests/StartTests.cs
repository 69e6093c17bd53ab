/*
 * Checks the RT start in this process: configuration data, the host link's command handler, the
 * database tables, and how alarms and warnings reach the host reports. Another test runs the built
 * RtHost under mono, feeds it operator, host and IO lines, closes its input, and checks the
 * replies and a clean exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SecsGem.Core.Application;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Venus_RT.Modules;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The program's start (RtApplication with RtInstance, hence ToolLoader) in this process, and
    /// the whole start, operator lines and stop through RtHost in a process of its own.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so RtBoot.Start runs before every test here.
        /// </summary>
        public StartTests()
        {
            RtBoot.Start();
        }

        [Fact]
        public void StartBringsUpTheManagersTheDatabaseAndTheHostLink()
        {
            Assert.Equal(2, DATA.Poll("System.ConfigType"));
            Assert.Equal((int)Venus_Core.PressureType.Torr, DATA.Poll("System.PressureUnitType"));
            // The SECS/GEM application must hand equipment commands to this same RouteManager
            // instance.
            Assert.Same(Singleton<RouteManager>.Instance, Singleton<SecGemApplication>.Instance.EquipmentCommand);

            var db = Singleton<DatabaseManager>.Instance;
            Assert.Equal("venusdb", db.DatabaseName);
            // Table names come from each CREATE TABLE IF NOT EXISTS statement in the shipped
            // DBModel.sql, and each one must then be found exactly once in
            // information_schema.tables.
            var tables = Regex.Matches(File.ReadAllText(PathManager.GetCfgDir() + "DBModel.sql"), @"CREATE TABLE IF NOT EXISTS (\w+)")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // Without this check, the loop below would pass trivially if the pattern matched
            // nothing.
            Assert.NotEmpty(tables);
            foreach (var table in tables)
                Assert.Equal(1, db.Query("SELECT 1 FROM information_schema.tables WHERE table_name = @p0", table).Rows.Count);
        }

        [Fact]
        public void AlarmsReachTheHostWithTheModulePrefixAndOtherEventsAsEvents()
        {
            // The PMB alarm is expected as PMB_ERR_RF, the TM alarm as plain ERR_RF, and the
            // warning as a non-alarm event with no module prefix.
            EV.PostAlarmLog("PMB", eEvent.ERR_RF, "start test alarm");
            EV.PostAlarmLog("TM", eEvent.ERR_RF, "start test alarm");
            EV.PostWarningLog("PMB", eEvent.WARN_DEFAULT_WARN, "start test warning");

            var reports = Singleton<SecGemApplication>.Instance.GetReports();
            Assert.Contains(reports, r => r.IsAlarm && r.Name == "PMB_ERR_RF");
            Assert.Contains(reports, r => r.IsAlarm && r.Name == "ERR_RF");
            Assert.Contains(reports, r => !r.IsAlarm && r.Name == "WARN_DEFAULT_WARN");
            Assert.DoesNotContain(reports, r => r.Name == "PMB_WARN_DEFAULT_WARN");
        }

        [Fact]
        public void RtHostStartsTakesOperatorAndHostLinesAndTerminatesAtEndOfInput()
        {
            // tests/Venus.Tests/bin/<configuration>/net48 -> stubs/RtHost/bin/<configuration>/net48
            var testDir = new DirectoryInfo(PathManager.GetAppDir());
            // Five Parent steps climb from net48 past the configuration, bin, Venus.Tests and
            // tests folders to the root, and the stub's path then reuses the same configuration
            // and framework folder names.
            string exe = Path.Combine(testDir.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "RtHost", "bin", testDir.Parent.Name, testDir.Name, "RtHost.exe");
            Assert.True(File.Exists(exe), exe);
            var start = new ProcessStartInfo("mono", $"\"{exe}\"")
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var host = Process.Start(start))
            {
                host.StandardInput.WriteLine("DATA System.ConfigType");
                host.StandardInput.WriteLine("OP PMA.Home");
                host.StandardInput.WriteLine("DATA PMA.FsmState");
                host.StandardInput.WriteLine("HOST STARTJOB nosuchjob");
                host.StandardInput.WriteLine("IO PMA.DI_NoSuchPoint true");
                // Closing standard input gives the end of input that makes the host stop and print
                // RT terminated.
                host.StandardInput.Close();
                // Reading the output before waiting keeps a full output pipe from blocking the
                // host, and the output doubles as the failure message.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000), output);

                Assert.Equal(0, host.ExitCode);
                Assert.Contains("RT started", output);
                Assert.Contains("System.ConfigType = 2", output);
                Assert.Contains("OP PMA.Home: accepted", output);
                // Any single-word state is accepted, because the state after Home is not fixed.
                Assert.Matches(@"PMA\.FsmState = \w+", output);
                Assert.Contains("HOST STARTJOB: refused", output);
                Assert.Contains("IO PMA.DI_NoSuchPoint: no such PLC variable", output);
                Assert.Contains("RT terminated", output);
            }
        }
    }
}
