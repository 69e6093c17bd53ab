/*
 * Runs a repeated robot transfer test. In each loop, every wafer in the last module of the route
 * goes back to the first module, and then the first module's wafers are carried through the
 * route's PMs into the last module. Start can replace the route and the loop count. Monitor drives
 * a step runner that calls StartReturn and ReturnBack, then StartCycle and Cycling, once per loop.
 * The polling methods read wafer presence from WaferManager, build move items, post them to the
 * shared TM robot scheduler, and return true only when their phase is done.
 */
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System.Collections.Generic;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using MECF.Framework.Common.Schedulers;
using Venus_Core;
using System;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using System.Linq;
using static MECF.Framework.Common.Schedulers.MoveItem;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules
{
    class TMCycle : ModuleRoutineBase, IRoutine
    {
        #region private parameters
        /// <summary>
        /// run cycle
        /// </summary>
        enum TMCycleStep
        {
            Start = 0,
            ReturnBack,
            Cycling,
            End
        }
        //Default cycle sequence
        List<ModuleName> tmCycleRoutine = new List<ModuleName>() { ModuleName.LL1, ModuleName.PM2, ModuleName.PM3, ModuleName.LL2 };

        /// <summary>
        /// Null until Start sets it to 0. StartReturn adds one at the top of every loop, and Abort
        /// sets it back to null.
        /// </summary>
        public int? CycleIndex;
        /// <summary>
        /// Used as the runner's loop count. Start replaces it with its second argument when it gets
        /// exactly two arguments.
        /// </summary>
        int cycleCount = 1000;
        ModuleName _sourceModule = ModuleName.LL1;
        ModuleName _destinationModule = ModuleName.LL2;
        /// <summary>
        /// This and the destination slot count are reloaded from the "&lt;module&gt;.SlotNumber"
        /// setting at the start of each loop.
        /// </summary>
        int _sourceSlotNumber = 4;
        int _destinationSlotNumber = 4;

        /// <summary>
        /// Placed as the target slot in template items whose real slot is only chosen later, when
        /// they are turned into posted moves.
        /// </summary>
        readonly int INVALID_SLOT = -1;

        SchedulerTMRobot _TMRobot = (SchedulerTMRobot)Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot01);

        /// <summary>
        /// Holds schedulers only for installed modules, so any lookup of a module that is not
        /// installed finds no entry.
        /// </summary>
        Dictionary<ModuleName, SchedulerModule> dictSchedulers = new Dictionary<ModuleName, SchedulerModule>();

        Queue<MoveItem> _ReturnWafers = new Queue<MoveItem>();
        /// <summary>
        /// Moves that are built but not yet accepted by the robot. They stay queued and are posted
        /// again on the next poll until PostMoveItems returns true.
        /// </summary>
        Queue<MoveItem> _runningItems = new Queue<MoveItem>();
        /// <summary>
        /// Wafers found in the source module at the start of a loop, still waiting to be sent to a
        /// PM.
        /// </summary>
        Queue<MoveItem> _CycleWafers = new Queue<MoveItem>();

        bool IsModuleAvailable(ModuleName module)
        {
            // A module without a scheduler entry counts as unavailable, so routes naming
            // uninstalled modules make the polling methods wait until they time out.
            return dictSchedulers.Keys.Contains(module) && dictSchedulers[module].IsAvailable;

        }


        #endregion

        public TMCycle() : base(ModuleName.System)
        {
            Name = "TM Cycle";
            _initModule(ModuleName.LL1, new SchedulerLoadLock(ModuleName.LL1));
            _initModule(ModuleName.LL2, new SchedulerLoadLock(ModuleName.LL2));
            _initModule(ModuleName.PM1, new SchedulerPM(ModuleName.PM1));
            _initModule(ModuleName.PM2, new SchedulerPM(ModuleName.PM2));
            _initModule(ModuleName.PM3, new SchedulerPM(ModuleName.PM3));
            _initModule(ModuleName.PM4, new SchedulerPM(ModuleName.PM4));
            // The load locks and PMs of the tools that name them LLA/LLB and PMA..PMD, which Start's list may name.
            foreach (var ll in new[] { ModuleName.LLA, ModuleName.LLB }) _initModule(ll, new SchedulerLoadLock(ll));
            foreach (var pm in new[] { ModuleName.PMA, ModuleName.PMB, ModuleName.PMC, ModuleName.PMD }) _initModule(pm, new SchedulerPM(pm));
            

            void _initModule(ModuleName name, SchedulerModule sche)
            {
                // Uninstalled modules get no entry, so the scheduler built for them is dropped.
                if (ModuleHelper.IsInstalled(name)) dictSchedulers[name] = sche;
            }
        }
        public RState Start(params object[] objs)
        {
            CycleIndex = 0;


            // Only the two-argument form changes the route. Any other count keeps the current
            // route and loop count.
            if (objs.Length == 2) //TMCycleRanSeq
            {
                string[] listModules = (string[])objs[0];
                List<string> Modules = listModules.ToList();
                // A list with fewer than two names does not clear the route; the names are
                // appended instead. For example, ["PM1"] turns the default route into LL1, PM2,
                // PM3, LL2, PM1, which makes PM1 the destination.
                if (Modules.Count >= 2)
                {
                    tmCycleRoutine.Clear();
                }
                foreach (string listModule in Modules)
                {
                    try
                    {
                        ModuleName module = ModuleHelper.Converter(listModule);
                        tmCycleRoutine.Add(module);
                    }
                    catch
                    {
                        LOG.Write(eEvent.ERR_SCHEDULER, GetType().Name, $"Invalid module string: {listModule}");
                        // The route may already be partly rebuilt at this point, and that partial
                        // list stays in place for the next Start.
                        return RState.Failed;
                    }
                } 
                cycleCount = (int)objs[1];
            }
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Runs Start once, then repeats the ReturnBack and Cycling steps cycleCount times.
            // Each step runs its start function once and then polls its check function until it
            // returns true or the step times out.
            Runner.Run((int)TMCycleStep.Start, NullFun, 200)
                .LoopStart((int)TMCycleStep.ReturnBack, "Cycle", cycleCount, StartReturn, ReturnBack, 600000)
                .LoopEnd((int)TMCycleStep.Cycling, StartCycle, Cycling, 600000)
                .End((int)TMCycleStep.End, NullFun, _delay_50ms);

            return Runner.Status;
        }

        bool StartReturn()
        {
            CycleIndex++;
            // The first and last route entries act as the wafer source and sink. Every other entry
            // matters only if it is a PM.
            _destinationModule = tmCycleRoutine.Last();
            _destinationSlotNumber = SC.GetValue<int>($"{_destinationModule}.SlotNumber");
            _sourceModule = tmCycleRoutine.First();
            _sourceSlotNumber = SC.GetValue<int>($"{_sourceModule}.SlotNumber");
            _ReturnWafers.Clear();
            
            for (int i=0; i < _destinationSlotNumber; i++)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(_destinationModule, i))
                {
                    _ReturnWafers.Enqueue(new MoveItem(_destinationModule, i, _sourceModule, INVALID_SLOT, Hand.ARM_WITHWAFER, ModuleName.System));
                }
            }
            return true;
        }

        /// <summary>
        /// Returns at most the first two empty slots in ascending order. The cap of two matches the
        /// two robot hands the posted moves use.
        /// </summary>
        List<int> GetReadyInSlot(ModuleName module, int slotCount)
        {
            List<int> slots = new List<int>();
            for (int i = 0; i < slotCount; i++)
            {
                if (!(Singleton<WaferManager>.Instance.CheckNoWafer(module, i)))
                { 
                    continue;
                }
                slots.Add(i);
                if (slots.Count >= 2)
                {
                    return slots;
                }
            }
            return slots;
        }

        /// <summary>
        /// Same cap of two as GetReadyInSlot, but it picks occupied slots instead of empty ones.
        /// </summary>
        List<int> GetReadyOutSlot(ModuleName module, int slotCount)
        {
            List<int> slots = new List<int>();
            for (int i = 0; i < slotCount; i++)
            {
                if (!(Singleton<WaferManager>.Instance.CheckHasWafer(module, i)))
                {
                    continue;
                }
                slots.Add(i);
                if (slots.Count >= 2)
                {
                    return slots;
                }
            }
            return slots;
        }

        /// <summary>
        /// PMs in route order that are available and hold a wafer in slot 0, at most two.
        /// </summary>
        List<ModuleName> GetReadyOutPMs()
        {
            List<ModuleName> mods = new List<ModuleName>();
            foreach (ModuleName mod in tmCycleRoutine)
            {
                if (!ModuleHelper.IsPm(mod))
                {
                    continue;
                }
                if (!(IsModuleAvailable(mod)) || !(Singleton<WaferManager>.Instance.CheckHasWafer(mod, 0)))
                { 
                    continue; 
                }
                mods.Add(mod);
                if (mods.Count >= 2)
                {
                    return mods;
                }
            }
            return mods;
        }

        /// <summary>
        /// Collects up to three free PMs, but Cycling uses only the first two.
        /// </summary>
        List<ModuleName> GetReadyInPMs()
        {
            List<ModuleName> mods = new List<ModuleName>();
            foreach (ModuleName mod in tmCycleRoutine)
            {
                if (!ModuleHelper.IsPm(mod))
                {
                    continue;
                }
                if (!(IsModuleAvailable(mod)) || !(Singleton<WaferManager>.Instance.CheckNoWafer(mod, 0)))
                { 
                    continue; 
                }
                mods.Add(mod);
                if (mods.Count >= 3)
                {
                    return mods;
                }
            }
            return mods;
        }

        bool ReturnBack()
        {
            IsModuleAvailable(_sourceModule);
            IsModuleAvailable(_destinationModule);
            _ = _TMRobot.IsAvailable;
            if (!(IsModuleAvailable(_sourceModule) && IsModuleAvailable(_destinationModule)) || !_TMRobot.IsAvailable)
            {
                return false;
            }
            List<int> slotsIn = GetReadyInSlot(_sourceModule, _sourceSlotNumber);
            List<int> slotsOut = GetReadyOutSlot(_destinationModule, _destinationSlotNumber);
            // The phase ends when the source has no free slot or the destination has no wafer
            // left.
            if ((slotsIn.Count == 0) || (slotsOut.Count == 0))
            {
                return true;
            }
            Queue<MoveItem> _listItems = new Queue<MoveItem>();
            // The hand index follows the pair index, so it is only 0 or 1. For example, wafers in
            // destination slots 0 and 2 with free source slots 1 and 3 become the moves 0→1 on
            // hand 0 and 2→3 on hand 1.
            for (int i = 0; i < Math.Min(slotsIn.Count, slotsOut.Count); i++)
            {
                _listItems.Enqueue(new MoveItem(_destinationModule, slotsOut[i], _sourceModule, slotsIn[i], (Hand)i, ModuleName.System));
            }
            if (_listItems.Count > 0)
            {
                _TMRobot.PostMoveItems(_listItems.ToArray());
            }
            // Returns false even after posting, so the next poll checks slots again after the
            // robot has moved.
            return false;
        }

        bool ModuleHasWafer(ModuleName mod, int nSlots)
        {
            for (int i = 0; i < nSlots;  i++)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(mod, i))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike GetReadyOutPMs, this ignores availability, so a busy PM holding a wafer still
        /// counts.
        /// </summary>
        bool PMsHasWafers()
        {
            foreach (ModuleName mod in tmCycleRoutine)
            {
                if (!ModuleHelper.IsPm(mod) || !(ModuleHelper.IsInstalled(mod)) || !(Singleton<WaferManager>.Instance.CheckHasWafer(mod, 0)))
                {
                    continue;
                }
                return true;
            }
            return false;
        }
        bool IsPMsAvailabe()
        {
            foreach (ModuleName mod in tmCycleRoutine)
            {
                if (ModuleHelper.IsPm(mod) && ModuleHelper.IsInstalled(mod) && !IsModuleAvailable(mod))
                { 
                    return false; 
                };

            }
            return true;
        }
        bool Cycling()
        {
            // Waits while any installed route PM, either end module or the robot is busy. The
            // early exits below depend on this check running first.
            if (!IsPMsAvailabe() || !IsModuleAvailable(_destinationModule) || !IsModuleAvailable(_sourceModule) || !_TMRobot.IsAvailable)
            {
                return false;
            }
            // Done once no PM holds a wafer and no source wafer is still waiting.
            if (!PMsHasWafers() && _TMRobot.IsAvailable && (_CycleWafers.Count == 0))
            {
                return true;
            }
            // Unloading PMs comes before loading them, so a PM is emptied into the destination
            // before new wafers go in.
            if (_runningItems.Count == 0 && PMsHasWafers())
            {
                // Dequeue wafers from pm
                List<ModuleName> readyOutPMs = GetReadyOutPMs();
                List<int> readyInSlots = GetReadyInSlot(_destinationModule, _destinationSlotNumber);
                // Create items to add to the queue
                for (int i = 0; i < Math.Min(readyOutPMs.Count, readyInSlots.Count); i++)
                {
                    // Each PM wafer is paired with a free destination slot. The number of moves is
                    // the smaller of the two counts, so at most two.
                    _runningItems.Enqueue(new MoveItem(readyOutPMs[i], 0, _destinationModule, readyInSlots[i], Hand.ARM_WITHOUTWAFER, ModuleName.System)); 
                }
            }
            else if (_runningItems.Count == 0) // Enqeue wafers to PM
            {
                // Find the idle PM addresses
                List<ModuleName> readyInPMs = GetReadyInPMs();
                // Source wafers go into PMs in the order they were queued, one per free PM, up to
                // two per poll.
                if (_CycleWafers.Count > 0 && readyInPMs.Count >= 1)
                {
                    MoveItem DummyItem1 = _CycleWafers.Dequeue();
                    _runningItems.Enqueue(new MoveItem(DummyItem1.SourceModule, DummyItem1.SourceSlot, readyInPMs[0], 0, Hand.ARM_WITHOUTWAFER, ModuleName.System));
                }
                if (_CycleWafers.Count > 0 && readyInPMs.Count >= 2)
                {
                    MoveItem DummyItem2 = _CycleWafers.Dequeue();
                    _runningItems.Enqueue(new MoveItem(DummyItem2.SourceModule, DummyItem2.SourceSlot, readyInPMs[1], 0, Hand.ARM_WITHOUTWAFER, ModuleName.System));
                }
            }
            if (_runningItems.Count > 0)
            {
                // If the robot turns the batch down, the items stay queued and no new ones are
                // built until they are accepted.
                if (_TMRobot.PostMoveItems(_runningItems.ToArray()))
                {
                    _runningItems.Clear();
                }
            }

            return false;
        }
        /// <summary>
        /// Fills the cycle queue from the source module's occupied slots. This runs after
        /// ReturnBack has brought the destination's wafers back.
        /// </summary>
        bool StartCycle()
        {
            _CycleWafers.Clear();
            for (int i = 0; i < _sourceSlotNumber; i++)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(_sourceModule, i))
                {
                    _CycleWafers.Enqueue(new MoveItem(_sourceModule, i, _destinationModule, INVALID_SLOT, Hand.ARM_WITHWAFER, ModuleName.System));
                }
            }
            return true;
        }

        public void Abort()
        {
            CycleIndex = null;
            _TMRobot._entityTaskToken = 268435441;
        }
    }
}
