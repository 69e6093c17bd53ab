// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.WaferDataRecorder, records what is known of each wafer in the table wafer_data (one row per wafer, made by the first record).
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class WaferDataRecorder
    {
        public static void SetPjInfo(string guid, string processJobGuid)
            => Upsert(guid, "pj_data_guid", processJobGuid);

        public static void SetWaferAngle(string guid, int angle)
            => Upsert(guid, "notch_angle", angle);

        public static void SetWaferLotId(string waferId, string lotId, string sequenceName)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO wafer_data (guid, create_time, lot_id, sequence_name) VALUES (@p0, @p1, @p2, @p3) " +
                "ON CONFLICT (guid) DO UPDATE SET lot_id = EXCLUDED.lot_id, sequence_name = EXCLUDED.sequence_name",
                waferId, DateTime.Now, lotId, sequenceName);
        }

        private static void Upsert(string guid, string column, object value)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                $"INSERT INTO wafer_data (guid, create_time, {column}) VALUES (@p0, @p1, @p2) " +
                $"ON CONFLICT (guid) DO UPDATE SET {column} = EXCLUDED.{column}",
                guid, DateTime.Now, value);
        }
    }
}
