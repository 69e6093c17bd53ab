/*
 * Unloads a load port in three steps: the unload is held until the robot is idle and finishes only
 * once the device is neither busy nor in error. Start loads the timeout and starts the runner;
 * Monitor drives the steps and returns their status.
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
    class LoadPortUnloadRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;
        public LoadPortUnloadRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Unload";
            
        }
        public RState Start(params object[] objs)
        {
            Reset();
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");

            Notify("Start");
            return Runner.Start(Module, Name);
        }

        private enum RoutineStep
        {
            WaitEFEMIdle,
            Unload,
            End,
        }

        public RState Monitor()
        {
            // The idle wait is limited by _delay_60s, and the unload by the configured timeout
            // times 1000.
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.Unload, Unload, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool Unload()
        {
            Notify($"Start Unload {_lpModule.Name}");
            _lpModule.LPDevice.Unload();
            // Sent without waiting; CheckDevice reports completion.
            return true;
        }
        private bool CheckDevice()
        {
            // Busy or error keeps the unload step open.
            if (_lpModule.LPDevice.IsError) return false;
            if (_lpModule.LPDevice.IsBusy) return false;
            return true;
        }

        public void Abort()
        {
        }
    }
}
