/*
 * Drives the EFEM robot through three step-sequenced jobs: homing, picking wafers and placing
 * wafers. Each routine wraps an EfemBase device and a step runner. Start checks the arguments and
 * wafer tracking, then starts the runner. Monitor is polled to advance a chain of steps: each step
 * pairs a call that issues a device command with a check that reads _efem.Status and returns true
 * on End, or on a failure status after stopping the runner. When a step finishes, the routines
 * update the WaferManager singleton, moving wafer records or creating duplicated ones when a
 * motion fails or times out.
 */
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Venus_RT.Devices.EFEM;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Util;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Schedulers;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules.EFEM
{
    /// <summary>
    /// Homes either the whole EFEM or a single module, chosen by the ModuleName passed to Start.
    /// After a full home it rebuilds the robot and aligner wafer records from the device's presence
    /// report.
    /// </summary>
    class EfemHomeRoutine : ModuleRoutineBase, IRoutine
    {
        #region steps
        /// <summary>
        /// Steps of the full EFEM home, run in this order when the target is ModuleName.EFEM.
        /// </summary>
        private enum HomeStep
        {
            WaitEFEMReady,
            ClearError,
            InitRobot,
            HomeAllAxes,
            CheckWaferPresence,
            End
        }

        /// <summary>
        /// Steps for homing one module; the chain still opens with HomeStep.WaitEFEMReady before
        /// these.
        /// </summary>
        private enum HomeModuleStep
        {
            Home = 1,
            HomeAxes,
            End
        }
        #endregion

        private ModuleName _targetModule;

        private EfemBase _efem;
        /// <summary>
        /// Default in milliseconds; Start overwrites it from configuration.
        /// </summary>
        private int _homeTimeout = 30000;

        #region Interface Methods
        public EfemHomeRoutine(EfemBase efem)
            : base(ModuleName.EfemRobot)
        {
            _efem = efem;
        }

        public RState Start(params object[] objs)
        {
            // objs[0] must be a ModuleName. ModuleName.EFEM selects the full sequence in Monitor,
            // and any other value selects the single-module sequence.
            _targetModule = (ModuleName)objs[0];

            // The setting is in seconds; for example 30 becomes 30000 ms, which is used as the
            // limit of each Run step.
            _homeTimeout = SC.GetValue<int>("EFEM.HomeTimeout") * 1000;

            return Runner.Start(Module, string.Format("Home {0}", _targetModule));
        }

        public RState Monitor()
        {
            // Monitor is re-entered on every poll and rebuilds the same chain each time; the step
            // runner tracks which step is current.
            if (_targetModule == ModuleName.EFEM)
            {
                // Full home: wait until the device is not running, clear its error, home the
                // robot, search origins for ModuleName.System, then read and reconcile wafer
                // presence.
                Runner.Wait(HomeStep.WaitEFEMReady, WaitEFEMIdle, _delay_60s)
                    .Run(HomeStep.ClearError, ClearError, IsStepComplete, _homeTimeout)
                    .Run(HomeStep.InitRobot, HomeAll, IsStepComplete, _homeTimeout)
                    .Run(HomeStep.HomeAllAxes, HomeAllAxes, IsStepComplete, _homeTimeout)
                    .Run(HomeStep.CheckWaferPresence, CheckWaferPresence, VerifyWaferPresence, _homeTimeout)
                    .End(HomeStep.End, NullFun);
            }
            else
            {
                // Module home: the same readiness wait, then Home and OriginalSearch on the chosen
                // module only. This path does no wafer presence reconciliation.
                Runner.Wait(HomeStep.WaitEFEMReady, WaitEFEMIdle, _delay_60s)
                    .Run(HomeModuleStep.Home, HomeModule, IsStepComplete, _homeTimeout)
                    .Run(HomeModuleStep.HomeAxes, HomeModuleAxes, IsStepComplete, _homeTimeout)
                    .End(HomeModuleStep.End, NullFun);
            }

            return Runner.Status;
        }

        public void Abort()
        {

        }
        #endregion

        /// <summary>
        /// Shared completion check for device commands. On Failed or Timeout it stops the runner
        /// with the status in the message and still returns true, so the failure ends the step at
        /// once rather than waiting out the step time limit.
        /// </summary>
        private bool IsStepComplete()
        {
            if (_efem.Status == RState.End)
            {
                return true;
            }
            else if (_efem.Status == RState.Failed || _efem.Status == RState.Timeout)
            {
                Runner.Stop(string.Format("Efem home failed: {0}", _efem.Status));
                return true;
            }

            return false;
        }

        private bool WaitEFEMIdle()
        {
            // Any status other than Running counts as ready here, including Failed, which is why
            // ClearError comes next in the full sequence.
            return _efem.Status != RState.Running;
        }

        private bool ClearError()
        {
            return _efem.ClearError();
        }

        private bool HomeAll()
        {
            return _efem.HomeAll();
        }

        private bool HomeModule()
        {
            return _efem.Home(_targetModule);
        }

        private bool HomeAllAxes()
        {
            // Passing ModuleName.System rather than a single module is what separates this call
            // from HomeModuleAxes.
            return _efem.OriginalSearch(ModuleName.System);
        }

        private bool HomeModuleAxes()
        {
            return _efem.OriginalSearch(_targetModule);
        }

        /// <summary>
        /// Check and recover the wafer presence information after home.
        /// </summary>
        /// <returns></returns>
        private bool CheckWaferPresence()
        {
            return _efem.CheckWaferPresence();
        }

        /// <summary>
        /// Polled after CheckWaferPresence; the report is read only once the device reaches End.
        /// Tracking is only ever added to, never removed from. A reported wafer with no record gets
        /// a Normal wafer created, while a record with no reported wafer only logs a warning asking
        /// for manual deletion. Example: "101" creates records for the upper arm and Aligner1 slot
        /// 0 if they are missing, and warns if the lower arm still holds a record.
        /// </summary>
        private bool VerifyWaferPresence()
        {
            if (_efem.Status == RState.End)
            {
                string waferPresenceStr = _efem.GetWaferPresence();

                //EFEM Track has 3 arms, returns a 3 digits 0 or 1 string. 1 for wafer presence.
                if (waferPresenceStr.Length != 3)
                {
                    // A report of the wrong length is logged and returns false, so the step is not
                    // counted complete and is checked again on the next poll.
                    LOG.Write(eEvent.WARN_EFEM, Module, "EFEM Track wafer present return invalid value, Wafer Presence:" + waferPresenceStr + ", should be 3 characters");
                    return false;
                }

                //upper arm
                if (waferPresenceStr[0] == '1')
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)Hand.Upper))
                    {
                        Singleton<WaferManager>.Instance.CreateWafer(ModuleName.EfemRobot, (int)Hand.Upper, WaferStatus.Normal);
                    }
                }
                else
                {
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)Hand.Upper))
                    {
                        LOG.Write(eEvent.WARN_EFEM, Module, $" {ModuleName.EfemRobot} upper arm has wafer information, while EFEM return empty, manually delete if really no wafer");
                    }
                }

                //lower arm
                if (waferPresenceStr[1] == '1')
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)Hand.Lower))
                    {
                        Singleton<WaferManager>.Instance.CreateWafer(ModuleName.EfemRobot, (int)Hand.Lower, WaferStatus.Normal);
                    }
                }
                else
                {
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)Hand.Lower))
                    {
                        LOG.Write(eEvent.WARN_EFEM, Module, $" {ModuleName.EfemRobot} lower arm has wafer information, while EFEM return empty, manually delete if really no wafer");
                    }
                }

                //alinger
                if (waferPresenceStr[2] == '1')
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.Aligner1, 0))
                    {
                        Singleton<WaferManager>.Instance.CreateWafer(ModuleName.Aligner1, 0, WaferStatus.Normal);
                    }
                }
                else
                {
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner1, 0))
                    {
                        LOG.Write(eEvent.WARN_EFEM, Module, $" {ModuleName.Aligner1} has wafer information, while EFEM return empty, manually delete if really no wafer");
                    }
                }

                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                // Any other non-Running status is logged and returns true without stopping the
                // runner, so the routine still reaches End with tracking unchanged.
                LOG.Write(eEvent.WARN_EFEM, Module, $"Efem StateTrack failed: {_efem.Status}");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Picks one wafer, or two from the same load port, onto the EFEM robot arms and moves the
    /// wafer records from the source slots to the arms.
    /// </summary>
    class EfemPickRoutine : ModuleRoutineBase, IRoutine
    {
        #region steps
        private enum PickStep
        {
            WaitModuleReady,
            Picking1,
            Picking2,
            End
        }
        #endregion

        private ModuleName _targetModule;
        private int _targetSlot;
        /// <summary>
        /// Second source slot and the opposite arm, used only when _bDoublePick is set.
        /// </summary>
        private int _targetSlot2;
        private Hand _hand;
        private Hand _hand2;

        private EfemBase _efem;
        private bool _bDoublePick = false;

        /// <summary>
        /// Milliseconds; Start reloads it from configuration.
        /// </summary>
        private int _moveTimeout = 20000;

        #region Interface Methods
        public EfemPickRoutine(EfemBase efem)
            : base(ModuleName.EfemRobot)
        {
            _efem = efem;
        }

        public RState Start(params object[] objs)
        {
            // Refuses to run until a home has set IsHomed.
            if (!_efem.IsHomed)
            {
                LOG.Write(eEvent.ERR_EFEM, Module, "EFEM is not homed, please home it first");
                return RState.Failed;
            }


            // Reset on every Start because the same instance serves later picks; a double pick
            // must be re-established by the checks below.
            _bDoublePick = false;

            // objs[0] must be a Queue<MoveItem>. Its head gives the first pick, and when it holds
            // two or more items its second item gives the second slot. The queue is only read
            // here, never dequeued.
            Queue<MoveItem> wafers = (Queue<MoveItem>)objs[0];
            if (!Singleton<WaferManager>.Instance.CheckDuplicatedWafersBeforeMove(wafers))
            {
                return RState.Failed;
            }

            _targetModule = wafers.Peek().SourceModule;
            _targetSlot = wafers.Peek().SourceSlot;
            _hand = (Hand)wafers.Peek().RobotHand;

            // Before any motion, tracking must show the chosen arm empty and the source slot
            // holding a wafer.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)_hand))
            {
                LOG.Write(eEvent.WARN_EFEM, Module, $"Efem robot arm{_hand} already has a wafer, cannot do the pick action");
                return RState.Failed;
            }

            if (Singleton<WaferManager>.Instance.CheckNoWafer(_targetModule, _targetSlot))
            {
                LOG.Write(eEvent.WARN_EFEM, Module, $"The target slot: {_targetModule}{_targetSlot} has no wafer, cannot do the pick action");
                return RState.Failed;
            }

            // Only the first two items are used. The second wafer is taken from the same module as
            // the first, and that module must be a load port.
            if (wafers.Count >= 2)
            {
                if (!_targetModule.IsLoadPort())
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, "Wrong double pick command, target is not loadport");
                    return RState.Failed;
                }
                // The second pick always uses the other arm: Lower pairs with Upper and Upper with
                // Lower.
                _hand2 = _hand == Hand.Lower ? Hand.Upper : Hand.Lower;
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)_hand2))
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, $"Efem robot arm{_hand2} already has a wafer, cannot do the double pick action");
                    return RState.Failed;
                }

                _targetSlot2 = wafers.ToArray()[1].SourceSlot;
                if (Singleton<WaferManager>.Instance.CheckNoWafer(_targetModule, _targetSlot2))
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, $"The target slot: {_targetModule}{_targetSlot2} has no wafer, cannot do the double pick action");
                    return RState.Failed;
                }

                _bDoublePick = true;
            }

            // Setting in seconds; for example 20 gives 20000 ms.
            _moveTimeout = SC.GetValue<int>("EFEM.MotionTimeout") * 1000;

            return Runner.Start(Module, string.Format("Pick from {0}", _targetModule));
        }

        public RState Monitor()//取片请求处理流程
        {
            if (_bDoublePick)
            {
                // Each pick step's limit is _moveTimeout plus _delay_1s. The check's own
                // StepElapsedMS test therefore passes _moveTimeout first and records a duplicated
                // wafer before the step limit is reached.
                Runner.Wait(PickStep.WaitModuleReady, WaitModuleReady, _delay_60s)
                   .Run(PickStep.Picking1, Pick1, Pick1Done, _moveTimeout + _delay_1s)
                   .Run(PickStep.Picking2, Pick2, Pick2Done, _moveTimeout + _delay_1s)
                   .End(PickStep.End, ActionDone, 200);
            }
            else
            {
                Runner.Wait(PickStep.WaitModuleReady, WaitModuleReady, _delay_60s)
                   .Run(PickStep.Picking1, Pick1, Pick1Done, _moveTimeout + _delay_1s)
                   .End(PickStep.End, ActionDone, 200);
            }

            return Runner.Status;
        }

        public void Abort()
        {

        }
        #endregion

        /// <summary>
        /// Unlike the home routine's wait, this requires the device to report End, so the wait does
        /// not pass while the device reports Failed or Timeout.
        /// </summary>
        private bool WaitModuleReady()
        {
            return _efem.Status == RState.End;
        }

        private bool Pick1()
        {
            return _efem.Pick(_targetModule, _targetSlot, _hand);
        }

        /// <summary>
        /// Polled while the pick runs. On End the record moves from the source slot to the arm. On
        /// any other non-Running status, or once the step has run longer than _moveTimeout, the
        /// wafer's position is uncertain. A duplicated record is then created for source and arm,
        /// and the runner is stopped. Slots are shown one-based in messages, so slot 0 prints as 1.
        /// </summary>
        private bool Pick1Done()
        {
            if (_efem.Status == RState.End)
            {
                Singleton<WaferManager>.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.EfemRobot, (int)_hand);
                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.EfemRobot, (int)_hand);
                Runner.Stop(string.Format("EFEM Robot pick wafer from {0}.{1} failed, {2}", _targetModule, _targetSlot + 1, _efem.Status));
                return true;
            }
            else
            {
                if (Runner.StepElapsedMS > _moveTimeout)
                {
                    //Set duplicated wafer
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.EfemRobot, (int)_hand);
                    Runner.Stop(string.Format("EFEM Robot pick wafer from {0}.{1} timeout, {2}ms", _targetModule, _targetSlot + 1, _moveTimeout));
                    return true;
                }
            }

            return false;
        }
        private bool Pick2()
        {
            return _efem.Pick(_targetModule, _targetSlot2, _hand2);
        }

        /// <summary>
        /// Same outcome handling as Pick1Done, applied to the second slot and the opposite arm.
        /// </summary>
        private bool Pick2Done()
        {
            if (_efem.Status == RState.End)
            {
                Singleton<WaferManager>.Instance.WaferMoved(_targetModule, _targetSlot2, ModuleName.EfemRobot, (int)_hand2);
                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot2, ModuleName.EfemRobot, (int)_hand2);
                Runner.Stop(string.Format("Efem robot picking wafer from {0}.{1} failed: {2}", _targetModule,_targetSlot2 +1,_efem.Status));
                return true;
            }
            else
            {
                if (Runner.StepElapsedMS > _moveTimeout)
                {
                    //Set duplicated wafer
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot2, ModuleName.EfemRobot, (int)_hand2);
                    Runner.Stop(string.Format("EFEM Robot pick wafer from {0}.{1} timeout", _targetModule, _targetSlot2 + 1));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Final step check; nothing remains to verify once the pick or place checks have updated
        /// tracking.
        /// </summary>
        private bool ActionDone()
        {
            return true;
        }
    }

    /// <summary>
    /// Places one wafer from an arm, or also a second wafer from the other arm into a load port,
    /// and moves the records from the arms to the destination slots.
    /// </summary>
    class EfemPlaceRoutine : ModuleRoutineBase, IRoutine
    {
        #region steps
        private enum PlaceStep
        {
            WaitModuleReady,
            Placing1,
            Placing2,
            End
        }
        #endregion


        private ModuleName _targetModule;
        /// <summary>
        /// Destination of the second wafer, which may differ from _targetModule; it is set only on
        /// the double-place path.
        /// </summary>
        private ModuleName _targetModule2;
        private int _targetSlot;
        private int _targetSlot2;
        private Hand _hand;
        private Hand _hand2;

        private EfemBase _efem;
        private bool _bDoublePlace = false;

        private int _moveTimeout = 20000;


        #region Interface Methods
        public EfemPlaceRoutine(EfemBase efem)
            : base(ModuleName.EfemRobot)
        {
            _efem = efem;
        }

        public RState Start(params object[] objs)
        {
            if (!_efem.IsHomed)
            {
                LOG.Write(eEvent.WARN_EFEM, Module, "EFEM is not homed, please home it first");
                return RState.Failed;
            }


            _bDoublePlace = false;

            // Unlike the pick routine, a double place dequeues the first item, so the caller's
            // queue has lost its head by the time Start returns.
            Queue<MoveItem> wafers = (Queue<MoveItem>)objs[0];
            if (!Singleton<WaferManager>.Instance.CheckDuplicatedWafersBeforeMove(wafers))
            {
                return RState.Failed;
            }

            _targetModule = wafers.Peek().DestinationModule;
            _targetSlot = wafers.Peek().DestinationSlot;
            _hand = (Hand)wafers.Peek().RobotHand;

            // Tracking must show the chosen arm holding a wafer and the destination slot empty.
            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)_hand))
            {
                LOG.Write(eEvent.WARN_EFEM, Module, $"Efem robot arm{_hand} already has no wafer, cannot do the place action");
                return RState.Failed;
            }

            //For this dest module and slot no wafer/has wafer
            if (Singleton<WaferManager>.Instance.CheckHasWafer(_targetModule, _targetSlot))
            {
                LOG.Write(eEvent.WARN_EFEM, Module, $"The target: {_targetModule}{_targetSlot} has a wafer, cannot do the place action");
                return RState.Failed;
            }

            //For double place
            if (wafers.Count >= 2)
            {
                wafers.Dequeue();
                _targetModule2 = wafers.Peek().DestinationModule;

                if (!_targetModule2.IsLoadPort())
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, "Wrong double place command, target is not loadport");
                    return RState.Failed;
                }

                // The second place always uses the other arm, which must hold a wafer.
                _hand2 = _hand == Hand.Lower ? Hand.Upper : Hand.Lower;
                if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)_hand2))
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, $"Efem robot arm{_hand2} has no wafer, cannot do the double place action");
                    return RState.Failed;
                }
                _targetSlot2 = wafers.ToArray()[0].DestinationSlot;

                if (Singleton<WaferManager>.Instance.CheckHasWafer(_targetModule2, _targetSlot2))
                {
                    LOG.Write(eEvent.WARN_EFEM, Module, $"The target: {_targetModule2} {_targetSlot2} has a wafer, cannot do the double place action");
                    return RState.Failed;
                }

                _bDoublePlace = true;
            }

            // Seconds from configuration converted to milliseconds, for example 20 to 20000.
            _moveTimeout = SC.GetValue<int>("EFEM.MotionTimeout") * 1000;
            string _tm2 = "";
            // The second module name is added to the runner title only when _targetModule2 holds a
            // non-zero enum value; otherwise the title names only the first destination.
            if ((int)_targetModule2 != 0)
            {
                _tm2 = _targetModule2.ToString();
            }
            return Runner.Start(Module, string.Format("Place to {0} {1}", _targetModule, _tm2));
        }

        public RState Monitor()
        {
            if (_bDoublePlace)
            {
                // As in picking, each place step's limit is _moveTimeout plus _delay_1s, so the
                // check's own timeout test fires first.
                Runner.Wait(PlaceStep.WaitModuleReady, WaitModuleReady, _delay_60s)
                   .Run(PlaceStep.Placing1, Place1, Place1Done, _moveTimeout + _delay_1s)
                   .Run(PlaceStep.Placing2, Place2, Place2Done, _moveTimeout + _delay_1s)
                   .End(PlaceStep.End, ActionDone, 200);
            }
            else
            {
                Runner.Wait(PlaceStep.WaitModuleReady, WaitModuleReady, _delay_60s)
                   .Run(PlaceStep.Placing1, Place1, Place1Done, _moveTimeout + _delay_1s)
                   .End(PlaceStep.End, ActionDone, 200);
            }

            return Runner.Status;
        }

        public void Abort()
        {

        }
        #endregion


        private bool WaitModuleReady()
        {
            return _efem.Status == RState.End;
        }

        private bool Place1()
        {
            return _efem.Place(_targetModule, _targetSlot, _hand);
        }

        /// <summary>
        /// On End the record moves from the arm to the destination slot. On failure, or after more
        /// than _moveTimeout, the wafer may be in either place. A duplicated record is then created
        /// for arm and destination, and the runner is stopped.
        /// </summary>
        private bool Place1Done()
        {
            if (_efem.Status == RState.End)
            {
                //EFEM Robot Place Wafer End.
                Singleton<WaferManager>.Instance.WaferMoved(ModuleName.EfemRobot, (int)_hand, _targetModule, _targetSlot);
                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                //Set duplicated wafer
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(ModuleName.EfemRobot, (int)_hand, _targetModule, _targetSlot);
                Runner.Stop(string.Format("EFEM Robot place wafer to {0}.{1} failed, {2}", _targetModule, _targetSlot + 1, _efem.Status));
                return true;
            }
            else
            {
                if (Runner.StepElapsedMS > _moveTimeout)
                {
                    //Set duplicated wafer
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(ModuleName.EfemRobot, (int)_hand, _targetModule, _targetSlot);
                    Runner.Stop(string.Format("EFEM Robot place wafer to {0}.{1} timeout, {2}ms", _targetModule, _targetSlot + 1, _moveTimeout));
                    return true;
                }
            }

            return false;
        }

        private bool Place2()
        {
            return _efem.Place(_targetModule2, _targetSlot2, _hand2);
        }

        /// <summary>
        /// Same handling as Place1Done for the second arm and destination; both failure branches
        /// also write a warning to the log.
        /// </summary>
        private bool Place2Done()
        {
            if (_efem.Status == RState.End)
            {
                Singleton<WaferManager>.Instance.WaferMoved(ModuleName.EfemRobot, (int)_hand2, _targetModule2, _targetSlot2);
                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                //Set duplicated wafer
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(ModuleName.EfemRobot, (int)_hand2, _targetModule2, _targetSlot2);
                LOG.Write(eEvent.WARN_EFEM, Module, $"Efem robot place failed: {_efem.Status}");
                Runner.Stop(string.Format("EFEM Robot place wafer to {0}.{1} failed, {2}", _targetModule2, _targetSlot2 + 1, _efem.Status));
                return true;
            }
            else
            {
                if (Runner.StepElapsedMS > _moveTimeout)
                {
                    //Set duplicated wafer
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(ModuleName.EfemRobot, (int)_hand2, _targetModule2, _targetSlot2);
                    Runner.Stop(string.Format("EFEM Robot place wafer to {0}.{1} timeout, {2}ms", _targetModule, _targetSlot2 + 1, _moveTimeout));
                    LOG.Write(eEvent.WARN_EFEM, Module, $"EFEM Robot place wafer to {_targetModule}.{_targetSlot2 + 1} timeout, {_moveTimeout}ms");
                    return true;
                }
            }

            return false;
        }

        private bool ActionDone()
        {
            return true;
        }
    }
}
