/*
 * Places the wafer held on one TM robot hand into a load lock slot, as a sequence of steps the
 * runner polls. Start reads the head of the MoveItem queue without removing it. It checks homing,
 * duplicated wafers, that the target is an installed load lock, that the hand holds a wafer and
 * that the slot is empty. It then loads timeouts, the pressure limit and the AWC limit from
 * configuration and starts the runner. Monitor, called repeatedly, waits for the load lock to be
 * idle and optionally pre-rotates the arm. It then prepares the load lock, waits for matching
 * pressure, opens the slit door and places. Optionally it queries and records AWC offsets, then
 * closes the door, optionally checks the offsets and notifies the load lock.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Routine;
using Venus_RT.Devices;
using Torrozo.Core.RT.IOCore;
using Venus_Core;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using Torrozo.Sorter.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.Jobs;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;

namespace Venus_RT.Modules.TM
{
    class MFPlaceRoutine : ModuleRoutineBase, IRoutine
    {
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;
        /// <summary>
        /// In milliseconds; Start replaces it with TM.PlaceTimeout seconds times 1000, and
        /// WaitRotateDone uses it as its own rotation limit.
        /// </summary>
        private int _placingTimeout = 20000; 
        ModuleName _targetModule;
        LLEntity _llModule;
        private int _targetSlot;
        private Hand _hand;
        private int _autoVentOptInWafer = 0;
        private int _autoVentOptOutWafer = 4;
        private SequenceLLInOutPath _sequencePattern = SequenceLLInOutPath.LLBOutLLAIn;
        /// <summary>
        /// Set when the place command is issued and used as the start time of the recorded AWC
        /// offset entry.
        /// </summary>
        DateTime _starttime;

        bool _bAutoMode = true;
        /// <summary>
        /// Enables the QueryAwc and CheckAwc steps; it is read from TM.QueryAWCOption in the
        /// constructor and again in each Start, so a changed setting takes effect on the next
        /// place.
        /// </summary>
        bool _queryAwc = false;

        public MFPlaceRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.RT)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Place";
            if (SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAwcOption.Place || SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAwcOption.AlignerAndPlace)
            {
                _queryAwc = true;
            }
            else
            { 
                _queryAwc = false; 
            }
        }

        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // Only the head MoveItem is used and Peek leaves it queued; if the queue is empty and
            // the duplicate check passes, Peek throws InvalidOperationException.
            Queue<MoveItem> moveStack = (Queue<MoveItem>)objs[0];            

            if (!Singleton<WaferManager>.Instance.CheckDuplicatedWafersBeforeMove(moveStack))
            {
                return RState.Failed;
            }

            _targetModule = moveStack.Peek().DestinationModule;
            _targetSlot = moveStack.Peek().DestinationSlot;
            _hand = moveStack.Peek().RobotHand;

            if (ModuleHelper.IsLoadLock(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                _llModule = Singleton<RouteManager>.Instance.GetLL(_targetModule);
            }
            else
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Invalid target module : {0} for place action", _targetModule));
                return RState.Failed;
            }

            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TM, (int)_hand))
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Cannot place as TM Robot Arm: {0} has no wafer", _hand));
                return RState.Failed;
            }

            if (Singleton<WaferManager>.Instance.CheckHasWafer(_targetModule, _targetSlot))
            {
                // The message shows the slot 1-based, so index 0 appears as Slot 1.
                LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Cannot place as {0} Slot {1} already has a wafer", _targetModule, _targetSlot + 1));
                return RState.Failed;
            }

            Reset();
            _placingTimeout = SC.GetValue<int>("TM.PlaceTimeout") * 1000;
            _autoVentOptInWafer = SC.GetValue<int>("TM.LLAutoVentInWaferOpt");
            _autoVentOptOutWafer = SC.GetValue<int>("TM.LLAutoVentOutWaferOpt");

            _sequencePattern = Singleton<RouteManager>.Instance.LLInOutPath;
            _bAutoMode = Singleton<RouteManager>.Instance.IsAutoMode;
            // Used by TMLLPressureIsOK as the allowed pressure gap between the TM and the load
            // lock.
            maxPressureDifference = SC.GetValue<double>("System.TMLLMaxPressureDifference");
            // Compared in CheckAwc against the absolute X and Y offsets.
            awcAlarmRange = SC.GetValue<int>("TM.EnterLLAWCAlarmLimit");

            if (SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAwcOption.Place || SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAwcOption.AlignerAndPlace)
            {
                _queryAwc = true;
            }
            else
            {
                _queryAwc = false;
            }
            return Runner.Start(Module, string.Format("Place to {0}", _targetModule));
        }

        /// <summary>
        /// These two are set only in Start, before the runner begins polling.
        /// </summary>
        private double maxPressureDifference;
        private int awcAlarmRange;
        enum PlaceStep
        {
            WaitModuleReady = 0,
            PreRotation = 1,
            ModulePrepare = 2,
            WaitPressreStable = 3,
            OpenSlitDoor = 4,           
            Placing = 5,
            QueryAwc = 6,
            CloseSlitDoor = 7,
            CheckAwc = 8,
            NotifyDone = 9,
        }

        public RState Monitor()
        {
            // Steps run in enum order; each RunIf step is skipped when its condition is false, so
            // without AWC querying the place goes straight to closing the slit door and then to
            // the notification.
            Runner.Wait(PlaceStep.WaitModuleReady, () => 
            {
                return _llModule.IsIdle;
            }, _delay_3m)
                .RunIf(PlaceStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, _delay_30s)
                .Run(PlaceStep.ModulePrepare, ModulePrepare, IsModulePrepareReady, 600000)
                .Wait(PlaceStep.WaitPressreStable, TMLLPressureIsOK, _delay_60s)                
                .Run(PlaceStep.OpenSlitDoor, OpenSlitDoor, IsSlitDoorOpen, _delay_30s)                
                .Run(PlaceStep.Placing, Placing, WaitPlaceDone, _delay_60s)
                 .RunIf(PlaceStep.QueryAwc, _queryAwc, QueryAwc, WaitQueryDoneAndRecord, _delay_30s)               
                .Run(PlaceStep.CloseSlitDoor, CloseSlitDoor, IsSlitDoorClosed, _delay_30s)
                .RunIf(PlaceStep.CheckAwc, _queryAwc, CheckAwc, 200)
                .End(PlaceStep.NotifyDone, NotifyLLDone, _delay_50ms);                
       

            return Runner.Status;
        }

        private bool ModulePrepare()
        {
            _llModule.PostMsg(LLEntity.MSG.Prepare_TM);
            return true;
        }

        private bool IsModulePrepareReady()
        {
            return (_llModule.Status == LLEntity.LLStatus.Ready_For_TM);
        }

        private bool OpenSlitDoor()
        {
            string error;
            return _JetTM.TurnMFSlitDoor(_targetModule, true, out error);
        }

        /// <summary>
        /// In ATM mode both the TM and the target must read atmospheric; otherwise the gap must be
        /// strictly below maxPressureDifference minus 1, e.g. limit 10 with LL at 5 and TM at 12
        /// gives 7 &lt; 9, which passes.
        /// </summary>
        private bool TMLLPressureIsOK()
        {
            if (RouteManager.IsATMMode)
            {
                return  (_JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule));
            }
            else
            {
                var llPressure = 0d;
                // Start admits only load locks, and only LLA and LLB pick a pressure here; any
                // other target leaves llPressure at 0.
                if (_targetModule == ModuleName.LLA)
                {
                    llPressure = _JetTM.LLAPressure;
                }
                else if (_targetModule == ModuleName.LLB)
                {
                    llPressure = _JetTM.LLBPressure;
                }
                if (Math.Abs(llPressure - _JetTM.ChamberPressure) < (maxPressureDifference - 1))
                {
                    return true;
                }
            }
            return false;
        }

        private bool CloseSlitDoor()
        {
            string error;
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out error);
        }

        /// <summary>
        /// Any target other than LLA reads the LLB door, which matches the two load locks Start can
        /// accept.
        /// </summary>
        private bool IsSlitDoorOpen()
        {
            if (_targetModule == ModuleName.LLA)
            {
                return _JetTM.IsLLASlitDoorOpen;
            }
            else
            {
                return _JetTM.IsLLBSlitDoorOpen;
            }
        }

        private bool IsSlitDoorClosed()
        {
            if (_targetModule == ModuleName.LLA)
            {
                return _JetTM.IsLLASlitDoorClosed;
            }
            else
            {
                return _JetTM.IsLLBSlitDoorClosed;
            }
        }
    
        /// <summary>
        /// The timestamp is taken before the command, so the recorded interval covers the place
        /// motion.
        /// </summary>
        private bool Placing()
        {
            _starttime = System.DateTime.Now;
            return _robot.Place(_targetModule, _targetSlot, _hand);
        }

        private bool WaitPlaceDone()
        {
            if (_robot.Status == RState.Running) return false;
            if (_robot.Status == RState.Finished)
            {
                // Wafer tracking moves from the hand to the slot only on a confirmed finish. A
                // failed place marks the wafer as duplicated between the hand and the slot.
                Singleton<WaferManager>.Instance.WaferMoved(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                return true;
            }

            Singleton<WaferManager>.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
            Runner.Stop(string.Format("TM Robot Place failed, {0}", _robot.Status));
            return true;
        }

        /// <summary>
        /// Posts Prepare_TM early so the load lock can prepare during rotation, then sends the arm
        /// to the module mapped for this target in PreRotateModules, slot 0.
        /// </summary>
        private bool RotateArm()
        {
            _llModule.PostMsg(LLEntity.MSG.Prepare_TM);
            return _robot.Goto(_JetTM.PreRotateModules[_targetModule], 0, _hand);
        }

    
        /// <summary>
        /// Besides the 30 s step limit, the runner stops once the step has run longer than
        /// _placingTimeout, e.g. PlaceTimeout 20 gives 20000 ms.
        /// </summary>
        private bool WaitRotateDone()
        {
            if (_robot.Status == RState.Running)
            {
                if (Runner.StepElapsedMS > _placingTimeout)
                {
                    // A timeout or failure during rotation leaves the wafer tracked on the hand:
                    // the arm has not reached into the target slot yet.
                    Runner.Stop(string.Format("TM Robot place wafer to {0}.{1} timeout, {2}ms", _targetModule, _targetSlot + 1, _placingTimeout));
                    return true;
                }
                return false;
            }
            if (_robot.Status == RState.Finished) return true;

            Runner.Stop(string.Format("TM Robot Rotate Arm failed, {0}", _robot.Status));
            return true;
        }
        private bool QueryAwc()
        {
            // Returns true when disabled, so the step finishes without a robot command.
            if(!_queryAwc) { return true; }
            if (_robot.QueryAwc()) return true;
            return false;
        }
        private bool WaitQueryDoneAndRecord()
        {
            if (!_queryAwc) { return true;}
            if (_robot.Status == RState.Running) return false;
            // After a finished place the wafer is tracked in the target slot, so its origin is
            // read there; OriginStation 1 gives the module text "LP1".
            if (_robot.Status == RState.Finished)
            {
                //record to database
                var fromMdoule = String.Format("LP{0}", Singleton<WaferManager>.Instance.GetWafer(_targetModule, _targetSlot).OriginStation);
                var fromSlot = Singleton<WaferManager>.Instance.GetWafer(_targetModule, _targetSlot).OriginSlot;
                // The record pairs the robot's X, Y and D offsets with the target slot, the
                // origin, the hand and the interval from the place command until now.
                OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(), ModuleName.TM, 0,
                    _targetModule, _targetSlot, fromMdoule, fromSlot, _hand, RobotAction.Place,
                    _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D,
                    _starttime, DateTime.Now);
                return true;
            }

            Runner.Stop(string.Format("TM Robot Query Awc failed, {0}", _robot.Status));
            return true;
        }
        private bool NotifyLLDone()
        {            
            _llModule.PostMsg(LLEntity.MSG.TM_Exchange_Ready, false);
            return true;
        }
        /// <summary>
        /// Fails when the absolute X or Y offset exceeds awcAlarmRange, while equality passes, e.g.
        /// limit 500 accepts X of -500 but stops on -501; Stop sets the message and false is
        /// returned.
        /// </summary>
        private bool CheckAwc()
        {
            if (Math.Abs(_robot.Offset_X) > awcAlarmRange)
            {
                Stop(
                     $"Check AWC 失败， 当前 X AWC [{_robot.Offset_X}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }

            if (Math.Abs(_robot.Offset_Y) > awcAlarmRange)
            {
                Stop(
                     $"Check  AWC 失败， 当前 Y AWC [{_robot.Offset_Y}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Abort sends no command to the robot or the slit door.
        /// </summary>
        public void Abort()
        {

        }
    }
}
