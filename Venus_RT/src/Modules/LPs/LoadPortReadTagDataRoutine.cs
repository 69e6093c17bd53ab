/*
 * Reads tag data from a load port as a three-step routine: wait for an idle robot, send the read
 * and poll until the device is neither busy nor in error, then end. Start resets and loads the
 * timeout before Monitor advances the steps.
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
    class LoadPortReadTagDataRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;
        public LoadPortReadTagDataRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Read Tag Data";
            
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
            ReadTagData,
            End,
        }

        public RState Monitor()
        {
            // The read step is not entered until IsRobotIdle holds, with _delay_60s as the limit
            // on that wait.
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.ReadTagData, ReadTagData, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool ReadTagData()
        {
            Notify($"Start read tag data {_lpModule.LPDevice.Module}");
            _lpModule.LPDevice.ReadTagData();
            // Success here only means the command was sent.
            return true;
        }
        private bool CheckDevice()
        {
            // Both flags must be clear for the step to finish.
            if (_lpModule.LPDevice.IsError) return false;
            if (_lpModule.LPDevice.IsBusy) return false;
            return true;
        }

        public void Abort()
        {
        }
    }
}
