/*
 * Vents a process module to atmosphere. Start fails unless the lid, slit door, CDA and ATM checks
 * all pass; it then reads the ATM timeout and over-vent time, starts the Runner, and sets
 * VentingFlag. Monitor drives the chain: a 2 s delay, closing the pendulum valve and waiting until
 * it reports closed, a 500 delay, closing the turbo and pressure-control valves, opening the vent
 * valves until the chamber reports ATM, an over-vent delay, and finally closing the vent valves.
 * Abort closes all valves.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_Core;
using Venus_RT.Devices;
using MECF.Framework.Common.SubstrateTrackings;

namespace Venus_RT.Modules.PMs
{
    class VenusVentRoutine : PMRoutineBase, IRoutine
    {
        private bool _ventingflag;
        /// <summary>
        /// This is true only while the runner is running; Monitor updates it on every call.
        /// </summary>
        public bool VentingFlag => _ventingflag;

        private double _ventTimeDelay = 1;
        private int _checkATMTimeout = 90;

        enum VentStep
        {
           
            vISODelay,
            vClosePendulumValve,
            vCloseTurboPurge,
            vCloseTurboPumping,
            vClosePVValves,
            vDelayForPendulumValve,
            vOpenVentValves,
            vDelay_2,
            vCloseVentValves,           
        };


        public VenusVentRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "PM Vent";
        }

        public RState Start(params object[] objs)
        {
            if (CheckLid() && CheckSlitDoor() && CheckCDA() && CheckATM())
            {
                base.Reset();
                // The setting is in seconds and is multiplied by 1000 for the vent step, so 90
                // gives a 90000 ms limit for reaching ATM.
                _checkATMTimeout = SC.GetValue<int>(string.Format("{0}.CheckATMTimeout", Module));
                // The over-vent time is cast to int and passed to Runner.Delay unchanged, in the
                // same unit as the 500 pendulum-valve delay.
                _ventTimeDelay = SC.GetValue<int>(string.Format("{0}.OverVentTime", Module));
                if (Runner.Start(Module, Name) == RState.Running)
                {
                    _ventingflag = true;
                    return RState.Running;
                }
                else
                {
                    _ventingflag = false;
                    return RState.Failed;
                }
            }
            else
                return RState.Failed;
        }

        public RState Monitor()
        {            
            // Only the pendulum-valve step and the vent-open step wait on a condition; the
            // valve-closing steps send their commands and use a fixed 3 s step time.
            Runner.Delay((int)VentStep.vISODelay, _delay_2s)
                .Run((int)VentStep.vClosePendulumValve, () => { PendulumValveClose(); return true; }, () => { return !(_chamber.PendulumValveIsOpen()); }, 600000)
                .Delay((int)VentStep.vDelayForPendulumValve, 500)
                .Run((int)VentStep.vCloseTurboPurge, CloseTurboPurge, _delay_3s)
                .Run((int)VentStep.vCloseTurboPumping, CloseTurboPumping, _delay_3s)
                .Run((int)VentStep.vClosePVValves, ClosePVValves, _delay_3s)
                .Run((int)VentStep.vOpenVentValves, OpenValve, () => { return _chamber.IsATM; }, _checkATMTimeout * 1000)
                .Delay((int)VentStep.vDelay_2, (int)_ventTimeDelay)
                .End((int)VentStep.vCloseVentValves, CloseVentGasFinalValves, _delay_2s);

            // The flag is cleared once the runner finishes or fails.
            _ventingflag = Runner.Status == RState.Running;
            return Runner.Status;
        }

        private bool CloseTurboPumping()
        {
            _chamber.OpenValve(ValveType.VALVE_PUMP1_CLOSE, false);
            return true;
        }

        private bool CloseTurboPurge()
        {
            _chamber.OpenValve(ValveType.VALVE_PUMP2_CLOSE, false);
            return true;
        }

        private bool PendulumValveClose()
        {
            _chamber.TurnPendulumValve(false);
            return true;
        }

        /// <summary>
        /// close some valves
        /// </summary>
        /// <returns></returns>
        private bool ClosePVValves()
        {
            _chamber.OpenValve(ValveType.VALVE_ATMRBTRFILLCLOSE, false);
            // While the pendulum valve still reports open, this pass only sends the pendulum close
            // command and returns its result, so the four valve commands below are not sent.
            if (_chamber.PendulumValveIsOpen())
            {
                return _chamber.TurnPendulumValve(false);
            }

            _chamber.OpenValve(ValveType.VALVE_PUMP1_CLOSE, false);
            _chamber.OpenValve(ValveType.VALVE_PUMP2_CLOSE, false);
            _chamber.OpenValve(ValveType.VALVE_PRESSUREVALVECLOSE, false);
            _chamber.OpenValve(ValveType.VALVE_PROCESSVALVECLOSE, false);

            return true;
        }

        /// <summary>
        /// open the vent valves
        /// </summary>
        /// <returns></returns>
        private bool OpenValve()
        {
            _chamber.OpenValve(ValveType.VALVE_VENT, true);
            _chamber.OpenValve(ValveType.VALVE_VENTOVERPRESSURE, true);
            _chamber.OpenValve(ValveType.VALVE_ATMRBTRFILLOPEN, true);
            return true;
        }

        private bool CloseVentGasFinalValves()
        {

            // VALVE_VENT is closed only for HEAT and COOL chambers; for other chamber types it
            // stays in the state OpenValve left it in. The fill valve and over-pressure vent valve
            // are closed for every chamber type.
            if(_chamber.ChamberType == JetChamber.HEAT || _chamber.ChamberType == JetChamber.COOL)
            {
                _chamber.OpenValve(ValveType.VALVE_VENT, false);
            }
             _chamber.OpenValve(ValveType.VALVE_ATMRBTRFILLOPEN, false);
             _chamber.OpenValve(ValveType.VALVE_VENTOVERPRESSURE, false);
             return true;
        }

        /// <summary>
        /// called when user stop the routine
        /// </summary>
        public void Abort()
        {
            // Stopping the routine closes all valves, which also ends venting.
            CloseAllValves();
        }
    }
}
