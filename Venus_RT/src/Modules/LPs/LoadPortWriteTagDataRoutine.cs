/*
 * Writes tag data to a load port as three steps: wait until the robot is idle, send
 * TagDataSetPoint and poll until the device is neither busy nor in error, then end. Start reloads
 * the timeout and restarts the runner before Monitor is polled.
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
    class LoadPortWriteTagDataRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;

        /// <summary>
        /// Taken when the write step runs, not at Start, and passed to the device as it is.
        /// </summary>
        public string TagDataSetPoint { get; set; }
        public LoadPortWriteTagDataRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Write Tag Data";
            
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
            WriteTagData,
            End,
        }

        public RState Monitor()
        {
            // The idle wait uses _delay_60s; the write uses the configured timeout times 1000.
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.WriteTagData, WriteTagData, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool WriteTagData()
        {
            Notify($"Start write tag data {TagDataSetPoint} to {_lpModule.LPDevice.Module}");
            _lpModule.LPDevice.WriteTagData(TagDataSetPoint);
            // True means the command was sent, not that the data was written; CheckDevice tracks
            // the result.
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
