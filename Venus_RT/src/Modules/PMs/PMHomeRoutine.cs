/*
 * Homes a process chamber: the chamber's Home action is issued once, then a readiness check chosen
 * by chamber type is polled until it passes or 50 seconds run out. Start resets the routine and,
 * on KeplerSolo configurations, sets the module's PMTVP NoCheck setting to false before starting
 * the runner. Monitor advances the steps on each call and returns the runner status.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Routine;
using Venus_Core;
using Venus_RT.Devices;
using Torrozo.Core.Common;
using MECF.Framework.Common.DBCore;
using Torrozo.Core.RT.OperationCenter;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Jobs;

namespace Venus_RT.Modules.PMs
{
    class PMHomeRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            Home,
            End
        }

        public PMHomeRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "PM Home";
        }

        public RState Init()
        {
            return RState.End;
        }

        public RState Start(params object[] objs)
        {
            Reset();
            if (RtInstance.ConfigType == ConfigType.KeplerSolo)
            {
                SC.SetItemValue(string.Format("{0}.{1}.NoCheck", Module, VenusDevice.PMTVP), false);
            }
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Home is sent once and IsHomed is then polled; if it never returns true, the step
            // fails after 50000 ms. The End step only waits 200 ms.
            Runner.Run(RoutineStep.Home, HOFs.WrapAction(_chamber.Home), IsHomed, 50000)
                .End(RoutineStep.End, () => { return true; }, 200);
            return Runner.Status;
        }

        public void Abort()
        {
        }

        /// <summary>
        /// Anchor and Monarch need the slit door closed and the lift pins retracted. Kepler2200
        /// also needs the liner door closed. PMC, PMD and JetPM1-3 use HomeIsOK and discard its
        /// error text. Any other type returns false, so the Home step can only end by its timeout.
        /// </summary>
        private bool IsHomed()
        {
            if (_chamber.ChamberType == JetChamber.ANCHOR)
            {
                return _chamber.IsSlitDoorClosed && _chamber.LiftPinPosition == MovementPosition.Retract;
            }
            else if (_chamber.ChamberType == JetChamber.PMC || _chamber.ChamberType == JetChamber.PMD
                || _chamber.ChamberType == JetChamber.JetPM1 || _chamber.ChamberType == JetChamber.JetPM2 || _chamber.ChamberType == JetChamber.JetPM3)
            {
                string error;
                return _chamber.HomeIsOK(out error);
            }
            else if (_chamber.ChamberType == JetChamber.MONARCH)
            {
                return _chamber.IsSlitDoorClosed && _chamber.LiftPinPosition == MovementPosition.Retract;
            }
            else if (_chamber.ChamberType == JetChamber.KEPLER2200)
            {
                return _chamber.IsSlitDoorClosed && _chamber.LiftPinPosition == MovementPosition.Retract && _chamber.IsLinerDoorClosed;
            }
            return false;
        }
    }
}
