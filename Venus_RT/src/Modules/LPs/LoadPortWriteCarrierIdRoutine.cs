/*
 * Writes a carrier ID to a load port: Monitor waits for the robot to be idle, sends
 * CarrierIdSetPoint to the device and polls until it is neither busy nor in error. Start loads the
 * timeout and starts the runner.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using System;
using Venus_Core;

namespace Venus_RT.Modules.LPs
{
    class LoadPortWriteCarrierIdRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;

        /// <summary>
        /// Read only when the write step runs, so its value at that moment is what gets written; it
        /// is not checked for null or empty.
        /// </summary>
        public string CarrierIdSetPoint { get; set; }
        public LoadPortWriteCarrierIdRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Write Carrier ID";
            
        }
        public RState Start(params object[] objs)
        {
            Reset();
            // Scaled by 1000 in Monitor, so 15 yields a 15000 limit.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");

            Notify("Start");
            return Runner.Start(Module, Name);
        }

        private enum RoutineStep
        {
            WaitEFEMIdle,
            WriteCarrierId,
            End,
        }

        public RState Monitor()
        {
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.WriteCarrierId, WriteCarrierId, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool WriteCarrierId()
        {
            Notify($"Start write carrier id {CarrierIdSetPoint} to {_lpModule.LPDevice.Module}");
            _lpModule.LPDevice.WriteCarrierID(CarrierIdSetPoint);
            // Completion is left to CheckDevice.
            return true;
        }
        private bool CheckDevice()
        {
            // An error blocks completion just as busy does.
            if (_lpModule.LPDevice.IsError) return false;
            if (_lpModule.LPDevice.IsBusy) return false;
            return true;
        }

        public void Abort()
        {
        }
    }
}
