// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.JobDataRecorder, records process jobs in the table pj_data.
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class JobDataRecorder
    {
        public static void StartPJ(string guid, string carrierGuid, string controlJobGuid, string processJobName, string sourceModule, string destinationModule, int totalWaferCount)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO pj_data (guid, carrier_data_guid, cj_data_guid, pj_id, source_module, destination_module, total_wafer_count, process_begin_time) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (guid) DO NOTHING",
                guid, carrierGuid, controlJobGuid, processJobName, sourceModule, destinationModule, totalWaferCount, DateTime.Now);
        }

        public static void EndPJ(string guid, int completedWaferCount, int abortedWaferCount)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "UPDATE pj_data SET process_end_time = @p1, completed_wafer_count = @p2, aborted_wafer_count = @p3 WHERE guid = @p0",
                guid, DateTime.Now, completedWaferCount, abortedWaferCount);
        }
    }
}
