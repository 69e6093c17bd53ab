// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.LotDataRecorder, records lots and their wafers in the tables lot_data and lot_wafer_data.
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class LotDataRecorder
    {
        public static void StartLot(string lotId, string carrierInnerId, string recipe, string lotIdName, string source, string destination, int lotWaferCount)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO lot_data (guid, carrier_data_guid, start_time, recipe, lot_id, source, destination, wafer_count) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (guid) DO NOTHING",
                lotId, carrierInnerId, DateTime.Now, recipe, lotIdName, source, destination, lotWaferCount);
        }

        public static void InsertLotWafer(string lotId, string waferId, string sourceCarrierId)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO lot_wafer_data (guid, create_time, lot_data_guid, wafer_data_guid, source_carrier_id) VALUES (@p0, @p1, @p2, @p3, @p4)",
                Guid.NewGuid().ToString(), DateTime.Now, lotId, waferId, sourceCarrierId);
        }

        public static void EndLot(string id, int completedNum, int abortedNum)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "UPDATE lot_data SET end_time = @p1, completed_count = @p2, aborted_count = @p3 WHERE guid = @p0",
                id, DateTime.Now, completedNum, abortedNum);
        }
    }
}
