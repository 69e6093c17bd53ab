using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using Venus_Core;

namespace Venus_RT.Modules
{
    /// <summary>
    /// A Wafer Movement Task, all movement of wafer will use this task to track.
    /// The task's target is transfer wafer from a source to destination.
    /// 
    /// Also the task will move wafer one by one, due to the reason that all robot's move operation should be
    /// blocked until the target transfer is done.
    ///              A              B      
    /// Source  -----Robot----xx----Robot-----PM
    ///                      IN     OUT
    /// 
    /// as shown above:
    /// - there're two robots A and B, and source is LoadPort, destination is PM
    /// - the wafer will finish:
    /// - Task : S-A-B-D
    /// - Step : 1  2  3  4
    /// </summary>
    public class WaferTask
    {
        /// <summary>
        /// A Wafer Moving Movement handler, it would inform subscriber when current wafer has reached a destination, so
        /// other module could track the wafer step by step.
        /// </summary>
        /// <param name="wafer">the wafer task class</param>
        /// <param name="item">the current track info</param>
        public delegate void WaferMoveHandler(WaferTask wafer, MoveItem item);

        #region Wafer Task Status

        /// <summary>
        /// point to beginning time of wafer's transfer task, dedicated for timing out
        /// </summary>
        private DateTime _scheduledTime;

        /// <summary>
        /// count the time between wafer arrive and depart, transfer is not finished, the time will increase
        /// once the time is over the configured value, this wafer will inform the transfer task to stop other
        /// robot operation, and only move itself to the next destination.
        /// </summary>
        public int elapseTime => (int)(DateTime.Now - _scheduledTime).TotalSeconds;

        /// <summary>
        /// the source module where wafer come
        /// </summary>
        public ModuleName sourceMod { get; }

        /// <summary>
        /// the source slot where wafer come
        /// </summary>
        public int sourceSlot { get; }

        /// <summary>
        /// destination module where wafer move to
        /// </summary>
        public ModuleName destMod { get; set; }

        /// <summary>
        /// destination slot where wafer move to
        /// </summary>
        public int destSlot { get; set; }

        /// <summary>
        /// current located module
        /// </summary>
        public ModuleName currentMod { get; private set; }

        /// <summary>
        /// current slot
        /// </summary>
        public int currentSlot { get; private set; }

        /// <summary>
        /// next target module
        /// </summary>
        public ModuleName nextMod { get; private set; }

        /// <summary>
        /// next target slot
        /// </summary>
        public int nextSlot { get; private set; }

        /// <summary>
        /// target module which current wafer is moving toward
        /// </summary>
        public ModuleName routedMod { get; private set; }

        /// <summary>
        /// target slot which current wafer is moving toward
        /// </summary>
        public int routedSlot { get; private set; }

        /// <summary>
        /// Wafer moving hand
        /// </summary>
        public Hand hand { get; private set; }

        /// <summary>
        /// wafer load lock inout path
        /// </summary>
        public SequenceLLInOutPath llInOutPath { get; }

        /// <summary>
        /// process recipe name in current process job
        /// </summary>
        public string processRecipe { get; }

        /// <summary>
        /// WTW Clean recipe name in current process job
        /// </summary>
        public string wtwCleanRecipe { get; }

        /// <summary>
        /// wafer id in data center
        /// </summary>
        public Guid waferId { get; }

        /// <summary>
        /// lot id in data center
        /// </summary>
        public Guid lotId { get; }

        /// <summary>
        /// current wafer process temperature.
        /// </summary>
        public float temperature { get; }

        /// <summary>
        /// level of wafer delay
        /// difference between TM1 And TM2, will do different reaction
        /// </summary>
        public int llDelayTime { get; }

        /// <summary>
        /// current pressure status
        /// for Load Lock only,
        /// other module will ignore it.
        /// </summary>
        public RState pressureStatus { get; private set; }

        /// <summary>
        /// current temperature status
        /// for PM only
        /// other modules will ignore it
        /// </summary>
        public RState temperatureStatus { get; private set; }

        /// <summary>
        /// current moving status
        /// any module should track it.
        /// </summary>
        public RState movingStatus { get; private set; }

        /// <summary>
        /// ask whether the wafer task is completed, for Wafer task Execution and complete
        /// </summary>
        public bool IsCompleted { get { return (movingStatus == RState.Ended && currentMod == destMod && currentSlot == destSlot); } }

        /// <summary>
        /// ask whether wafer task is timeout.
        /// </summary>
        public bool IsTimeout
        {
            get
            {
                // Seconds since construction or the last arrival at a non-robot station; over 600
                // the wafer counts as timed out.
                return (elapseTime > 600);
            }
        }

        /// <summary>
        /// whether wafer has passed aligner
        /// always true when wafer is not pass by aligner
        /// </summary>
        public bool IsAligned { get; set; }

        /// <summary>
        /// ask whether the wafer is waiting for ATM transfer system move
        /// </summary>
        public bool IsWaitingAtmMoving
        {
            get
            {
                if (movingStatus != RState.Idle)
                    return false;

                return !IsWaitingVacMoving;
            }
        }

        /// <summary>
        /// ask whether the wafer is waiting for VAC module to transfer
        /// </summary>
        public bool IsWaitingVacMoving
        {
            get
            {
                // Only an idle wafer can be waiting; a running or ended move answers false here,
                // and so also false from IsWaitingAtmMoving.
                if (movingStatus == RState.Idle)
                {
                    //moving to load lock, it's ATM or source is Load lock, it's vac
                    if (ModuleHelper.IsPm(nextMod) || ModuleHelper.IsTMRobot(nextMod))
                    {
                        return true;
                    }

                    if (ModuleHelper.IsPm(currentMod) || ModuleHelper.IsTMRobot(currentMod))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        #endregion

        #region Wafer Moving Event

        public event WaferMoveHandler OnWaferArrived;
        public event WaferMoveHandler OnWaferLeaved;
        #endregion

        #region Wafer Busy/Idle Task


        /// <summary>
        /// Current wafer Destination PM
        /// </summary>
        public ModuleName DestinationPM { get; set; }

        /// <summary>
        /// Current wafer destination LoadLock
        /// </summary>
        public ModuleName DestinationLL { get; set; }

        #endregion



        public WaferTask(ModuleName source, int srcSlot, ModuleName dest, int dstSlot, float temp, Guid waferID,
            Guid lotID, string recipeName, string wtwClean, SequenceLLInOutPath inOutPath, int LLDelay, bool needAlign) {
            // A new task starts with current, next and routed all at the source, so nothing looks
            // in flight until MoveTo is called.
            nextMod = routedMod = currentMod = sourceMod = source;
            nextSlot = routedSlot = currentSlot = sourceSlot = srcSlot;

            // DestinationPM keeps the first destination; ReAssignPM and Return change destMod only
            // and leave DestinationPM as it was.
            DestinationPM = destMod = dest;
            destSlot = dstSlot;
            hand = Hand.DOUBLE;
            temperature = temp;
            waferId = waferID;
            lotId = lotID;
            processRecipe = recipeName;
            wtwCleanRecipe = wtwClean;
            llInOutPath = inOutPath;
            llDelayTime = LLDelay;
            // A wafer that needs no align is marked aligned from the start, so aligner checks
            // never hold it back.
            IsAligned = !needAlign;

            pressureStatus = RState.Idle;
            // Temperature starts as Ended, so the temperature status never holds a wafer back
            // until something else sets it.
            temperatureStatus = RState.Ended;
            movingStatus = RState.Idle;

            _scheduledTime = DateTime.Now;
        }

        //routine run the Wafer task
        public RState Run()
        {
            //wafer want to move to another destination
            if (movingStatus == RState.Running)
            {
                // A move counts as done only once the tracker shows this same wafer id in the
                // target slot; until then Run does nothing and the move stays Running.
                var wafer = WaferManager.Instance.GetWafer(nextMod, nextSlot);
                if (!wafer.IsEmpty && wafer.InnerId == waferId)
                {
                    LOG.Write(eEvent.EVENT_DEBUG, ModuleName.System, $@"Wafer {wafer.WaferOrigin} from  {currentMod}.{currentSlot + 1} move to {nextMod}.{nextSlot + 1}");
                    //wafer leave from source current module
                    if (!ModuleHelper.IsTMRobot(currentMod) && !ModuleHelper.IsEFEMRobot(currentMod))
                        OnWaferLeaved(this, new MoveItem(currentMod, currentSlot, nextMod, nextSlot, hand));

                    //wafer arrive target destination, only when it's not tm robot, then the wafer task will stop here until
                    //other module want to do the next moving
                    if (!ModuleHelper.IsTMRobot(nextMod) && !ModuleHelper.IsEFEMRobot(nextMod))
                    {
                        // Only a non-robot arrival restarts the timeout clock and advances the
                        // sequence step, so a hop onto a robot does not count as a step.
                        _scheduledTime = DateTime.Now;
                        // This must come before OnWaferArrived so that subscribers see the
                        // advanced step.
                        wafer.NextSequenceStep++;
                        OnWaferArrived(this, new MoveItem(currentMod, currentSlot, nextMod, nextSlot, hand));
                    }

                    //update current wafer task
                    currentMod = nextMod;
                    currentSlot = nextSlot;
                    movingStatus = RState.Ended;
                }
            }

            // Always Running; completion is read from IsCompleted, not from the return value.
            return RState.Running;
        }

        /// <summary>
        /// readjust difference for simulation mode
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="slot"></param>
        public void RouteTo(ModuleName mod, int slot)
        {
            routedMod = mod;
            routedSlot = slot;
            // Resets the move to Idle without touching current or next, so a MoveTo still pending
            // is dropped.
            movingStatus = RState.Idle;
        }

        /// <summary>
        /// Add move target moving for wafer
        /// once call this command, the moving action will begin
        /// </summary>
        /// <param name="mod">target moving module</param>
        /// <param name="slot">target moving slot</param>
        public void MoveTo(ModuleName mod, int slot)
        {
            nextMod = mod;
            nextSlot = slot;
            movingStatus = RState.Running;
            // A pick from a load lock whose route still points at a load lock sends the route to
            // CTC, so that load lock is not taken as the target again.
            if (ModuleHelper.IsLoadLock(currentMod) && ModuleHelper.IsTMRobot(nextMod) && ModuleHelper.IsLoadLock(routedMod))
            {
                routedMod = ModuleName.CTC;
            }
        }

        /// <summary>
        /// Reassign PM for wafer to process.
        /// this can be only called by lot process module when it determin which pm to use for process
        /// </summary>
        /// <param name="pm">target pm</param>
        /// <param name="slot">target pm slot</param>
        public void ReAssignPM(ModuleName pm, int slot)
        {
            destMod = pm;
            destSlot = slot;
        }

        /// <summary>
        /// Mark all task is completed and make wafer ready for returning to cassette
        /// </summary>
        public void Return()
        {
            // Sends the wafer back to its own cassette slot and closes every status; IsCompleted
            // then waits for the wafer to reach that slot.
            destMod = sourceMod;
            destSlot = sourceSlot;

            movingStatus = RState.Ended;
            pressureStatus = RState.Ended;
            temperatureStatus = RState.Ended;
        }
    }
}
