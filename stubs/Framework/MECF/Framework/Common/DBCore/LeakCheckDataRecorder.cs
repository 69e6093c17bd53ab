// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.LeakCheckDataRecorder, records leak checks in the table leak_check_data.
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class LeakCheckDataRecorder
    {
        /// <summary>leakCheckTime in seconds; pressures as measured; result as the routine words it.</summary>
        public static void Add(int leakCheckTime, double beginPressure, double endPressure, double leakRate, string result, string mode, string moduleName, string gasLines)
            => Insert(leakCheckTime, null, beginPressure, endPressure, leakRate, result, mode, moduleName, gasLines);

        /// <summary>As Add, with the base pressure reached before the check.</summary>
        public static void AddKepler2200(int leakCheckTime, double basePressure, double beginPressure, double endPressure, double leakRate, string result, string mode, string moduleName, string gasLines)
            => Insert(leakCheckTime, basePressure, beginPressure, endPressure, leakRate, result, mode, moduleName, gasLines);

        private static void Insert(int leakCheckTime, double? basePressure, double beginPressure, double endPressure, double leakRate, string result, string mode, string moduleName, string gasLines)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO leak_check_data (guid, operate_time, module_name, leak_check_time, base_pressure, start_pressure, stop_pressure, leak_rate, result, mode, gas_lines) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                Guid.NewGuid().ToString(), DateTime.Now, moduleName, leakCheckTime, basePressure, beginPressure, endPressure, leakRate, result, mode, gasLines);
        }
    }
}
