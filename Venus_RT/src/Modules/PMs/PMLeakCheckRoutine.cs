/*
 * Runs a chamber-only leak check. The chamber is pumped down to a configured base pressure, and
 * then the Pump valve is closed for a set pump time. After that time the pressure must be at or
 * below a leak-check base pressure; the pendulum valve is then closed and the pressure rise over a
 * hold time gives the leak rate. Start checks the lid, slit door and turbo pump, reads settings
 * and arguments, presets the valves and starts the runner, while Monitor advances the steps. The
 * result is written to LeakCheckDataRecorder, and the Pump and pendulum valves are reopened
 * afterwards.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Routine;
using System;
using System.Diagnostics;
using System.Threading;
using Venus_Core;
using Venus_RT.Devices;
using Torrozo.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using MECF.Framework.Common.Jobs;
using Torrozo.Core.RT.OperationCenter;

namespace Venus_RT.Modules.PMs
{
    class PMLeakCheckRoutine : PMRoutineBase, IRoutine
    {
        private enum LeakCheckStep
        {
            kPumpToBasePressure,
            kPumpingDelay,
            kLeakCheckDelay,
            kEnd
        }

        /// <summary>
        /// These defaults are overwritten in Start by configuration values and by the caller's
        /// arguments.
        /// </summary>
        int 
            _basePressure = 100,
            _leakcheckPumpTime = 180,
            _leakcheckHoldTime = 300;
        double _leakRate = 30;
        double _leakCheckBasePressure = 1;
        private double _startPressure;
        private double _endPressure;
        /// <summary>
        /// The rate is in the chamber's pressure unit per minute and is set only at the end of a
        /// run.
        /// </summary>
        public double LeakRate { get; private set; }
        public string CurrentStep;
        JetChamber jetChamber = JetChamber.UNKNOWN;

        PMLeakCheckResult pMLeakCheckResult;
        PressureType _pressureType;

        private Stopwatch _leakCheckTimer = new Stopwatch();
        private Stopwatch _routineTimer = new Stopwatch();
        private bool _readPenningGuagePressureFlag;
        private double _penningGuagePressure;

        public PMLeakCheckRoutine(JetPMBase chamber)
            : base(chamber)
        {
            // This type comes from configuration and is used only in PreSetValves. The pressure
            // unit below uses chamber.ChamberType instead.
            jetChamber = (JetChamber)SC.GetValue<int>(chamber.Name + ".ChamberType");
            Name = "PM Leakcheck";
            // Other chamber types keep the enum's default value, which only labels messages.
            if (chamber.ChamberType == JetChamber.PMC || chamber.ChamberType == JetChamber.PMD)
            {
                _pressureType = PressureType.Torr;
            }
        }

        public RState Start(params object[] objs)
        {
            if (CheckLid() && CheckSlitDoor() && CheckTurboPump())
            {
                CurrentStep = "Pump To BasePressure";
                Reset();
                _basePressure = SC.GetValue<int>(string.Format("{0}.Pump.PumpBasePressure", Module));

                // objs must hold the pump time (int), hold time (int) and allowed rate (double),
                // in that order. A missing or differently typed argument throws.
                _leakcheckPumpTime = (int)objs[0];
                _leakcheckHoldTime = (int)objs[1];
                _leakRate = (double)objs[2];
                _leakCheckBasePressure = SC.GetValue<double>(string.Format("{0}.Pump.LeakCheckBasePressure", Module));
                PreSetValves();

                pMLeakCheckResult = new PMLeakCheckResult(); 
                pMLeakCheckResult.CheckDate = DateTime.Now.ToString("yyyyMMddHHmm");
                pMLeakCheckResult.CheckMode = "ChamberOnly";

                // 开始计时
                _routineTimer.Restart();

                // Cleared here so the gauge is read only once per run in PumpingDelay.
                _readPenningGuagePressureFlag = false;
                return Runner.Start(Module, Name);
            }
            else
            {
                return RState.Failed;
            }
        }

        public RState Monitor()
        {
            // The pump-down must finish within 600000 ms. The pump step allows the pump time plus
            // 10 s; for example, 180 s gives 190000 ms. The hold step gets only a start action and
            // the hold time in ms.
            Runner.Wait(LeakCheckStep.kPumpToBasePressure, PumpingToBasePressure, 600000)
                .Run(LeakCheckStep.kPumpingDelay, StartPumpDelay, PumpingDelay, (_leakcheckPumpTime + 10) * 1000)
                .Run(LeakCheckStep.kLeakCheckDelay, StartLeakCheck, _leakcheckHoldTime * 1000)
                .End(LeakCheckStep.kEnd, CalcLeakCheckResult, _delay_50ms);
            return Runner.Status;
        }

        public void Abort()
        {
            CloseAllValves();
        }

        private bool PumpingToBasePressure()
        {
            if (_chamber.ProcessPressure <= _basePressure)
            {
                // The timer restarts here, so the pump time counts from reaching base pressure,
                // not from Start.
                _leakCheckTimer.Restart();
                return true;
            }
            return false;
        }

        private bool PumpingDelay()
        {
            // The gauge is read once during the last 5 s of the pump time; for example, 180 s
            // reads after 175000 ms.
            if (_leakCheckTimer.ElapsedMilliseconds > ((_leakcheckPumpTime - 5) * 1000) && !_readPenningGuagePressureFlag)
            {
                _penningGuagePressure = _chamber.PenningGuagePressure;
                pMLeakCheckResult.BasePressure = _penningGuagePressure;
                _readPenningGuagePressureFlag = true;
            }
            // Once the full pump time has passed, the pressure must be at or below the leak-check
            // base pressure. If it is not, the runner is stopped and the step keeps returning
            // false.
            if (_leakCheckTimer.ElapsedMilliseconds >= _leakcheckPumpTime * 1000)
            {
                if (_chamber.ProcessPressure <= _leakCheckBasePressure)
                {
                    return true;
                }
                Runner.Stop(String.Format("PM Leakcheck失败， 工艺压力 [{0}]{1}, 高于LeakCheck Base Pressure: [{2}] {3}", _chamber.ProcessPressure, _pressureType, _leakCheckBasePressure, _pressureType));
            }
            return false;
        }

        private bool StartPumpDelay()
        {
            _chamber.OpenValve(Venus_Core.ValveType.Pump, false);
            CurrentStep = "Check Pump";
            return true;
        }

        private bool StartLeakCheck()
        {
            CurrentStep = "Leak Check";
            _startPressure = _chamber.ProcessPressure;
            pMLeakCheckResult.StartPressure = _startPressure;
            Notify(String.Format("PM 压力开始值 {0} {1}", _startPressure, _pressureType));
            _chamber.TurnPendulumValve(false);
            return true;
        }

        private bool CalcLeakCheckResult()
        {
            _endPressure = _chamber.ProcessPressure;
            pMLeakCheckResult.EndPressure = _endPressure;
            // The rise is scaled to one minute. For example, start 10, end 15 and hold 300 s give
            // 5 * 60 / 300 = 1 per minute. The check is strictly below the allowed rate.
            LeakRate = (_endPressure - _startPressure) * 60 / _leakcheckHoldTime;
            pMLeakCheckResult.LeakRate = LeakRate;
            if (LeakRate < _leakRate)
            {
                Notify(String.Format("PM Leakcheck完成， 压力结束值: {0} {1}， 漏率：{2} {3}/min",
                    _endPressure, _pressureType, LeakRate, _pressureType));
                pMLeakCheckResult.Result = "Success";
            }
            else
            {
                Stop(String.Format("PM Leakcheck失败， 腔体漏率 [{0}] {1}/min, 高于 [{2}] {3}/min",
                    LeakRate, _pressureType, _leakRate, _pressureType));
                pMLeakCheckResult.Result = "Fail";
            }

            // The KeplerSolo record also stores the gauge base pressure read during PumpingDelay.
            if (RtInstance.ConfigType == ConfigType.KeplerSolo)
            {
                LeakCheckDataRecorder.AddKepler2200(_leakcheckHoldTime, pMLeakCheckResult.BasePressure, Math.Round(_startPressure, 5), Math.Round(_endPressure, 5), LeakRate, pMLeakCheckResult.Result, "ChamberOnly", _chamber.Name, "");
            }
            else
            {
                LeakCheckDataRecorder.Add(_leakcheckHoldTime, Math.Round(_startPressure, 5), Math.Round(_endPressure, 5), LeakRate, pMLeakCheckResult.Result, "ChamberOnly", _chamber.Name, "");
            }


            // Reopens the Pump and pendulum valves that were closed during the check, so the
            // chamber pumps again.
            _chamber.OpenValve(Venus_Core.ValveType.Pump, true);
            _chamber.TurnPendulumValve(true);

            //Fill LeackCheckTime
            pMLeakCheckResult.LeakCheckTime = (int)_routineTimer.ElapsedMilliseconds / 1000;

            return true;
        }

        /// <summary>
        /// Closes the lifter valves (the liner lifter except on Kepler2200) and opens APC,
        /// SlowPump, Pump and the pendulum valve for the pump-down.
        /// </summary>
        void PreSetValves()
        {
            _chamber.OpenValve(Venus_Core.ValveType.KPLifter, false);
            if (jetChamber != JetChamber.KEPLER2200)
                _chamber.OpenValve(Venus_Core.ValveType.KPLinerLifter, false);
            _chamber.OpenValve(Venus_Core.ValveType.APC, true);
            _chamber.OpenValve(Venus_Core.ValveType.SlowPump, true);
            _chamber.OpenValve(Venus_Core.ValveType.Pump, true);
            _chamber.TurnPendulumValve(true);
        }
    }
}
