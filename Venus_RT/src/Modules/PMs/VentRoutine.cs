using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    /// <summary>
    /// Vents the chamber with N2 to atmosphere: closes the pendulum valve and the pumping paths,
    /// opens the N2 path until the chamber reads ATM, holds for the over-vent time, then closes
    /// the N2 path again.
    /// </summary>
    class VentRoutine : PMRoutineBase, IRoutine
    {
        private enum VentStep
        {
            kClosePendulumValve,
            kClosePumpValves,
            kOpenVentValves,
            kOverVentDelay,
            kCloseVentValves,
        }

        private bool _ventingflag;
        /// <summary>True while a vent is running.</summary>
        public bool VentingFlag => _ventingflag;

        private int _checkATMTimeout = 90;
        private int _overVentTime = 1000;

        public VentRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "PM Vent";
        }

        public RState Start(params object[] objs)
        {
            // Lid, slit door and CDA must be fine before any valve moves.
            if (!CheckLid() || !CheckSlitDoor() || !CheckCDA())
                return RState.Failed;

            Reset();
            // CheckATMTimeout is in seconds; OverVentTime is a delay in milliseconds.
            _checkATMTimeout = SC.GetValue<int>($"{Module}.CheckATMTimeout");
            _overVentTime = SC.GetValue<int>($"{Module}.OverVentTime");

            _ventingflag = Runner.Start(Module, Name) == RState.Running;
            return _ventingflag ? RState.Running : RState.Failed;
        }

        public RState Monitor()
        {
            Runner.Run(VentStep.kClosePendulumValve, ClosePendulumValve, () => !_chamber.PendulumValveIsOpen(), _delay_60s)
                .Run(VentStep.kClosePumpValves, ClosePumpValves, _delay_1s)
                .Run(VentStep.kOpenVentValves, OpenVentValves, () => _chamber.IsATM, _checkATMTimeout * 1000)
                .Delay(VentStep.kOverVentDelay, _overVentTime)
                .End(VentStep.kCloseVentValves, CloseVentValves, _delay_1s);

            _ventingflag = Runner.Status == RState.Running;
            return Runner.Status;
        }

        public void Abort()
        {
            _ventingflag = false;
            CloseAllValves();
        }

        private bool ClosePendulumValve()
        {
            _chamber.TurnPendulumValve(false);
            return true;
        }

        private bool ClosePumpValves()
        {
            _chamber.OpenValve(ValveType.SoftPump, false);
            _chamber.OpenValve(ValveType.FastPump, false);
            _chamber.OpenValve(ValveType.TMPSRFPumping, false);
            _chamber.OpenValve(ValveType.TMPSRFPurge, false);
            return true;
        }

        private bool OpenVentValves()
        {
            Notify("Open N2 vent path");
            _chamber.OpenValve(ValveType.PVN21, true);
            _chamber.OpenValve(ValveType.PVN22, true);
            _chamber.OpenValve(ValveType.N2, true);
            return true;
        }

        private bool CloseVentValves()
        {
            Notify("Close N2 vent path");
            _chamber.OpenValve(ValveType.N2, false);
            _chamber.OpenValve(ValveType.PVN22, false);
            _chamber.OpenValve(ValveType.PVN21, false);
            return true;
        }
    }
}
