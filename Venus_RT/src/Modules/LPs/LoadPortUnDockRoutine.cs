using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Modules.LPs
{
    /// <summary>
    /// Undocks the carrier at one load port once the transfer robot is idle, then waits for the device to finish.
    /// </summary>
    class LoadPortUnDockRoutine : ModuleRoutineBase, IRoutine
    {
        private int _timeout;
        private LoadPortModule _lpModule;

        public LoadPortUnDockRoutine(LoadPortModule lpModule)
        : base(ModuleHelper.Converter(lpModule.Module))
        {
            _lpModule = lpModule;
            Name = "Undock";
        }

        public RState Start(params object[] objs)
        {
            Reset();
            // Seconds from configuration, read on every start; Monitor turns it into milliseconds.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");

            Notify("Start");
            return Runner.Start(Module, Name);
        }

        private enum RoutineStep
        {
            WaitEFEMIdle,
            Undock,
            End,
        }

        public RState Monitor()
        {
            // Waits up to 60 s for the robot to be idle, issues the command once, then polls the
            // device until it is neither busy nor in error, within the configured timeout.
            Runner.Wait(RoutineStep.WaitEFEMIdle, () => _lpModule.IsRobotIdle, _delay_60s)
                 .Run(RoutineStep.Undock, Undock, CheckDevice, _timeout * 1000)
                  .End(RoutineStep.End, NullFun, _delay_1s);
            return Runner.Status;
        }

        public bool Undock()
        {
            Notify($"Start undock {_lpModule.Name}");
            _lpModule.LPDevice.Undock();
            return true;
        }

        /// <summary>
        /// Success needs both flags clear: no error and not busy.
        /// </summary>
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
