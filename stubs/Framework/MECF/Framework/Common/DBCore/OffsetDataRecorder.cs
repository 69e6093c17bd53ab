// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.OffsetDataRecorder, records the robot's wafer offsets (AWC) in the table offset_data.
using System;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;

namespace MECF.Framework.Common.DBCore
{
    public static class OffsetDataRecorder
    {
        public static void RecordOffsetData(string guid, ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot,
            string originModule, int originSlot, Hand hand, RobotAction action, double offsetX, double offsetY, double offsetD, DateTime startTime, DateTime endTime)
        {
            Singleton<DatabaseManager>.Instance.Execute(
                "INSERT INTO offset_data (guid, source_module, source_slot, destination_module, destination_slot, origin_module, origin_slot, robot_action, hand, offset_x, offset_y, offset_d, start_time, end_time) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)",
                guid, sourceModule.ToString(), sourceSlot, destinationModule.ToString(), destinationSlot, originModule, originSlot,
                action.ToString(), hand.ToString(), offsetX, offsetY, offsetD, startTime, endTime);
        }
    }
}
