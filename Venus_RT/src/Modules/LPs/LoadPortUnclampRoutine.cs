/*
 * Unclamps a carrier on a load port: Monitor waits for the robot to be idle, sends the unclamp,
 * polls until the device reports neither busy nor error, then ends the routine. Start loads the
 * motion timeout and starts the runner before any Monitor call.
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
    class LoadPortUnclampRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;
        public LoadPortUnclampRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Unclamp";
            
        }
        public RState Start(params object[] objs)
        {
            Reset();
            // A configured 20 becomes a 20000 limit on the unclamp step in Monitor.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");

            Notify("Start");
            return Runner.Start(Module, Name);
        }

        private enum RoutineStep
        {
            WaitEFEMIdle,
            Unclamp,
            End,
        }

        public RState Monitor()
        {
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.Unclamp, Unclamp, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            // Each call re-runs the step chain and reports the runner's current status.
            return Runner.Status;
        }

        public bool Unclamp()
        {
            Notify($"Start unclamp {_lpModule.LPDevice.Module}");
            _lpModule.LPDevice.Unclamp();
            // CheckDevice judges when the unclamp has finished, not this return value.
            return true;
        }
        private bool CheckDevice()
        {
            if (_lpModule.LPDevice.IsError) return false;
            if (_lpModule.LPDevice.IsBusy) return false;
            return true;
        }

        public void Abort()
        {
        }
    }
}
