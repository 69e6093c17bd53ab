/*
 * Vents the TM or a loadlock to atmosphere. First a soft vent through the purge valve at a set MFC
 * flow runs until pressure exceeds a configured level. Then a fast vent through the vent and
 * exhaust valves runs until the module is at atmosphere, followed by an over-vent delay and
 * closing of the vent valves. For a loadlock that asked for it, purge flow is then kept on as
 * cooling, and the exhaust is closed at the end. Start first closes the pump and purge valves and
 * runs only when the lid, pump valves and purge valve all report closed. A loadlock already at
 * atmosphere with no cooling requested skips the sequence.
 */
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;

namespace Venus_RT.Modules.TM
{
    internal class MFVentRoutine : ModuleRoutineBase, IRoutine
    {
        private enum VentStep
        {
            Venting,
            OpenSoftVent,
            SwitchFastVent,
            CloseVentValves,
            Delay,
            CloseExhaustValve,
            PrepareCooling,
            StartCooling,
            Cooling,
            End,
        }

        /// <summary>
        /// Milliseconds, converted from {Module}.VentingTimeout in seconds, and used as the limit
        /// for reaching atmosphere in the fast vent.
        /// </summary>
        private int _ventingTimeout = 0;
        private int _SoftVentEndPressure = 0;
        /// <summary>
        /// Read from {Module}.OverVentTime and passed unconverted to the runner's Delay step.
        /// </summary>
        private int _ventTimeDelay = 1;

        private readonly JetTM _JetTM;

        /// <summary>
        /// Set only when Start gets an argument for a loadlock; otherwise it keeps the value from
        /// the previous run of this instance.
        /// </summary>
        private bool _needCooling;
        private double _coolingMFCFlow;
        private int _ExhaustValveOffDelayTime = 1 * 1000;   //关闭Exhaust的时候 DELAY 1S关闭以确保vent 已结束，避免压破leaksensor
        private bool _skipRepeatVent;

        public MFVentRoutine(JetTM jetTM, ModuleName mod) : base(mod)
        {
            _JetTM = jetTM;
            Name = "Vent ";
        }

        public RState Start(params object[] objs)
        {
            bool isLoadLock = ModuleHelper.IsLoadLock(Module);
            if (objs.Length > 0 && isLoadLock)
            {
                _needCooling = (bool)objs[0];
                _coolingMFCFlow = SC.GetValue<double>($"{Module}.Cooling.MFCFlow");
            }

            _skipRepeatVent = false;
            // Pressure is checked before any valve change, so an already vented loadlock that
            // needs no cooling goes straight to the skip path in Monitor.
            if (isLoadLock && _needCooling == false)
            {
                if (IsPressureReady()) _skipRepeatVent = true;
            }

            _JetTM.TurnSoftPumpValve(Module, false);
            _JetTM.TurnFastPumpValve(Module, false);
            _JetTM.TurnPurgeValve(Module, false);

            // The valves are commanded closed first and then checked; if any check fails, the
            // routine fails with pump and purge left closed.
            if (_JetTM.CheckLidClosed(Module) && _JetTM.CheckPumpValveClosed(Module) && _JetTM.CheckPurgeValveClosed(Module))
            {
                Reset();
                _ventingTimeout = SC.GetValue<int>($"{Module}.VentingTimeout") * 1000;
                _SoftVentEndPressure = SC.GetValue<int>($"{Module}.SoftVentEndPressure");
                _ventTimeDelay = SC.GetValue<int>($"{Module}.OverVentTime");
                _ExhaustValveOffDelayTime = SC.GetValue<int>($"{Module}.ExhaustValveOffDelayTime");
                return Runner.Start(Module, Name);
            }
            else
            {
                return RState.Failed;
            }
        }

        public RState Monitor()
        {
            // The skip path closes vent, purge and exhaust valves and returns End without starting
            // the step runner.
            if (_skipRepeatVent)
            {
                Notify($" pressure: {_JetTM.GetModulePressure(Module)} is ready, skip the the venting routine.");
                CloseVentValve();
                CloseExhaustValve();
                return RState.End;
            }

            // The soft vent ends once pressure exceeds SoftVentEndPressure, within 600000 ms. The
            // cooling steps run only when _needCooling is set.
            Runner.Run((int)VentStep.OpenSoftVent, OpenSoftVentValve, IsSoftVentEnd, 600000)
                .Run((int)VentStep.SwitchFastVent, SwitchFastVentValve, IsPressureReady, _ventingTimeout)
                .Delay((int)VentStep.Delay, _ventTimeDelay)     //进入ATM 后Delay 一段时间确保腔体完全Vent
                .Run((int)VentStep.CloseVentValves, CloseVentValve, _ExhaustValveOffDelayTime)
                .RunIf((int)VentStep.PrepareCooling, _needCooling, StopVent)
                .RunIf((int)VentStep.StartCooling, _needCooling, StartCooling, 3600000)
                .End((int)VentStep.CloseExhaustValve, CloseExhaustValve);

            return Runner.Status;
        }

        private bool OpenSoftVentValve()
        {
            _JetTM.TurnN2Valve(true);
            _JetTM.TurnPurgeValve(Module, true);
            // Soft-vent flow is 2000 for LLA and LLB and 100 for the TM; for any other module no
            // flow is set.
            switch (Module)
            {
                case ModuleName.LLA:
                    _JetTM.SetLLAFlow(2000);
                    break;
                case ModuleName.LLB:
                    _JetTM.SetLLBFlow(2000);
                    break;
                case ModuleName.TM:
                    _JetTM.SetTMFlow(100);
                    break;
            }
            return true;
        }

        private bool CloseExhaustValve()
        {
            // With cooling, the cooling MFC flow and purge valve are shut here as well, since
            // StartCooling left them open.
            if (_needCooling)
            {
                if (Module == ModuleName.LLA)
                {
                    _JetTM.SetLLAFlow(0);
                }
                else if (Module == ModuleName.LLB)
                {
                    _JetTM.SetLLBFlow(0);
                }
                _JetTM.TurnPurgeValve(Module, false);
            }
            _JetTM.TurnExhaustValve(Module, false);
            return true;
        }

        private bool IsSoftVentEnd()
        {
            return (_JetTM.GetModulePressure(Module) > _SoftVentEndPressure);
        }

        /// <summary>
        /// Switches from soft to fast vent: the MFC flow is set to 0 and purge is closed, then the
        /// exhaust and vent valves open.
        /// </summary>
        private bool SwitchFastVentValve()
        {
            switch (Module)
            {
                case ModuleName.LLA:
                    _JetTM.SetLLAFlow(0);
                    break;
                case ModuleName.LLB:
                    _JetTM.SetLLBFlow(0);
                    break;
                case ModuleName.TM:
                    _JetTM.SetTMFlow(0);
                    break;
            }
            _JetTM.TurnPurgeValve(Module, false);
            _JetTM.TurnExhaustValve(Module, true);
            _JetTM.TurnVentValve(Module, true);

            return true;
        }

        private bool CloseVentValve()
        {
            _JetTM.TurnPurgeValve(Module, false);
            _JetTM.TurnVentValve(Module, false);
            return true;
        }

        /// <summary>
        /// Closes vent and exhaust before cooling. StartCooling then reopens the exhaust with purge
        /// at the configured {Module}.Cooling.MFCFlow.
        /// </summary>
        private bool StopVent()
        {
            _JetTM.TurnVentValve(Module, false);
            _JetTM.TurnExhaustValve(Module, false);
            return true;
        }

        private bool StartCooling()
        {
            _JetTM.TurnPurgeValve(Module, true);
            _JetTM.TurnExhaustValve(Module, true);
            if (Module == ModuleName.LLA)
            {
                _JetTM.SetLLAFlow(_coolingMFCFlow);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SetLLBFlow(_coolingMFCFlow);
            }
            return true;
        }

        private bool IsPressureReady()
        {
            return _JetTM.IsModuleATM(Module);
        }

        /// <summary>
        /// Closes purge and vent. If cooling was requested, it also zeroes the loadlock flow,
        /// closes purge and exhaust and reports cooling done.
        /// </summary>
        public void Abort()
        {
            CloseVentValve();

            if (_needCooling)
            {
                if (Module == ModuleName.LLA)
                {
                    _JetTM.SetLLAFlow(0);
                }
                else if (Module == ModuleName.LLB)
                {
                    _JetTM.SetLLBFlow(0);
                }

                _JetTM.TurnPurgeValve(Module, false);
                _JetTM.TurnExhaustValve(Module, false);

                Notify("Cooling done");
            }
        }
    }
}
