// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.ProcessDataRecorder, records recipe runs in the tables process_data and recipe_step_data.
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class ProcessDataRecorder
    {
        /// <summary>A recipe step started; stepTime is the step's set time in seconds.</summary>
        public static void StepStart(string recipeGuid, int stepNumber, string stepName, int stepTime)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO recipe_step_data (guid, process_data_guid, step_number, step_name, step_begin_time, step_time) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                Guid.NewGuid().ToString(), recipeGuid, stepNumber, stepName, DateTime.Now, stepTime);
        }

        /// <summary>A recipe run ended (recorded once, under the recipe's guid).</summary>
        public static void RecordPrecess(string guid, DateTime beginTime, DateTime endTime, string recipeName, string result, string waferGuid, string chamber,
            string lotId, string slotId, string recipeType, string carrierId, string lotType, string origin)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO process_data (guid, process_begin_time, process_end_time, recipe_name, process_status, wafer_data_guid, process_in, lot_id, slot_id, recipe_type, carrier_id, lot_type, origin) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12) ON CONFLICT (guid) DO NOTHING",
                guid, beginTime, endTime, recipeName, result, waferGuid, chamber, lotId, slotId, recipeType, carrierId, lotType, origin);
        }
    }
}
