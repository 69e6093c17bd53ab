/*
 * Runs a carrier ID read on a load port in three steps: wait until the robot is idle, send the
 * read and poll the device until it is neither busy nor in error, then end. Start must come before
 * Monitor, which advances the steps.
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
    class LoadPortReadCarrierIdRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;
        public LoadPortReadCarrierIdRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "ReadCarrierId";
            
        }
        public RState Start(params object[] objs)
        {
            Reset();
            // Reloaded on each Start and scaled by 1000 in Monitor, so a setting of 30 gives a
            // step limit of 30000.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");

            Notify("Start");
            return Runner.Start(Module, Name);
        }

        private enum RoutineStep
        {
            WaitEFEMIdle,
            ReadCarrierId,
            End,
        }

        public RState Monitor()
        {
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.ReadCarrierId, ReadCarrierId, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool ReadCarrierId()
        {
            Notify($"Start read carrier id {_lpModule.LPDevice.Module}");
            _lpModule.LPDevice.ReadCarrierID();
            // Returns right after sending the command; CheckDevice decides when the read is done.
            return true;
        }
        private bool CheckDevice()
        {
            // An error holds the step open just as busy does.
            if (_lpModule.LPDevice.IsError) return false;
            if (_lpModule.LPDevice.IsBusy) return false;
            return true;
        }

        public void Abort()
        {
        }
    }
}
