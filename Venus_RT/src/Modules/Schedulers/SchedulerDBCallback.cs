/*
 * Writes a control job's lot history to the database recorders. LotCreated opens a lot record
 * under the job's lot inner id and links every lot wafer to it. That record uses the carrier at
 * the job's module as both source and destination. LotUpdate stamps each wafer with the lot name
 * and its sequence. LotFinished counts wafer outcomes and closes the same record.
 */
namespace Venus_RT.Modules.Schedulers
{
    using Venus_Core;
    using Torrozo.Core.Common;
    using MECF.Framework.Common.Equipment;
    using MECF.Framework.Common.Jobs;
    using MECF.Framework.Common.SubstrateTrackings;
    using MECF.Framework.Common.DBCore;
    internal class SchedulerDBCallback : ISchedulerDBCallback
    {
        public void LotCreated(ControlJobInfo cj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var carrierId = CarrierManager.Instance.GetCarrier(cj.Module).InnerId;

            LotDataRecorder.StartLot(lotId: cj.LotInnerId.ToString(), carrierInnerId: carrierId.ToString(), recipe: "", lotIdName: cj.LotName, source: cj.Module, destination: cj.Module, lotWaferCount: cj.LotWafers.Count);
            foreach (WaferInfo waferInfo in cj.LotWafers)
            {
                LotDataRecorder.InsertLotWafer(lotId: cj.LotInnerId.ToString(), waferId: waferInfo.InnerId.ToString(), sourceCarrierId: cj.CarrierID);
            }
        }

        public void LotUpdate(ControlJobInfo cj)
        {
            foreach (WaferInfo waferInfo in cj.LotWafers)
            {
                // Wafer records get the lot name here, while the lot record itself is keyed by the
                // lot inner id.
                WaferDataRecorder.SetWaferLotId(waferId: waferInfo.InnerId.ToString(), lotId: cj.LotName, sequenceName: waferInfo.SequenceName);
            }
        }

        public void LotFinished(ControlJobInfo cj)
        {
            int numCompleted = 0, numAbort = 0;
            foreach (WaferInfo waferInfo in cj.LotWafers)
            {
                if (waferInfo.ProcessState == EnumWaferProcessStatus.Success)
                {
                    numCompleted++;
                }
                else if (waferInfo.ProcessState != EnumWaferProcessStatus.InProcess)
                {
                    numAbort++;
                }
            }

            LotDataRecorder.EndLot(id: cj.LotInnerId.ToString(), completedNum: numCompleted, abortedNum: numAbort);
        }
    }
}
