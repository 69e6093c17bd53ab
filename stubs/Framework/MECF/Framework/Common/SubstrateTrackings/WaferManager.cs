// Stand-in for the maker's framework: MECF.Framework.Common.SubstrateTrackings.WaferManager, tracks the wafers per module and slot.
using System.Collections.Generic;
using System.Linq;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>
    /// Each subscribed module has a fixed number of slots (0-based), each holding a WaferInfo that
    /// is empty until a wafer is created there or moved in. WaferManager.Instance and
    /// Singleton&lt;WaferManager&gt;.Instance are the same object.
    /// </summary>
    public class WaferManager
    {
        public static WaferManager Instance => Singleton<WaferManager>.Instance;

        private readonly object _locker = new object();
        private readonly Dictionary<ModuleName, WaferInfo[]> _locations = new Dictionary<ModuleName, WaferInfo[]>(new PlaceComparer());

        /// <summary>
        /// The TM robot's blades are the TM's wafer slots (slot = hand): the TM entity subscribes TM
        /// with one slot per blade and its pick/place routines track there, while the swap routine,
        /// the TM robot's scheduler and the dispatcher track the same blades as TMRobot.
        /// </summary>
        private sealed class PlaceComparer : IEqualityComparer<ModuleName>
        {
            private static ModuleName Place(ModuleName module) => module.IsTMRobot() ? ModuleName.TM : module;
            public bool Equals(ModuleName x, ModuleName y) => Place(x) == Place(y);
            public int GetHashCode(ModuleName module) => (int)Place(module);
        }

        /// <summary>
        /// Publishes the tracking as the data item System.Wafers: the occupied slots, one
        /// "module.slot origin status" entry each (slot 1-based), in module order.
        /// </summary>
        public void Initialize()
        {
            DATA.Subscribe("System.Wafers", () =>
            {
                lock (_locker)
                {
                    var entries = new List<string>();
                    foreach (var location in _locations.OrderBy(p => p.Key))
                    {
                        for (int i = 0; i < location.Value.Length; i++)
                        {
                            if (!location.Value[i].IsEmpty)
                                entries.Add($"{ModuleHelper.Name(location.Key)}.{i + 1} {location.Value[i].WaferOrigin} {location.Value[i].Status}");
                        }
                    }
                    return string.Join("; ", entries);
                }
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        /// <summary>
        /// Makes slotCount empty slots for the module; a module already subscribed keeps its slots
        /// (each load lock's entity subscribes its SlotNumber slots before the EFEM subscribes the
        /// installed load locks with one).
        /// </summary>
        public void SubscribeLocation(ModuleName module, int slotCount)
        {
            lock (_locker)
            {
                if (!_locations.ContainsKey(module))
                    _locations[module] = Enumerable.Range(0, slotCount < 0 ? 0 : slotCount).Select(_ => new WaferInfo()).ToArray();
            }
        }

        public bool IsWaferSlotLocationValid(ModuleName module, int slot)
        {
            lock (_locker)
            {
                return _locations.TryGetValue(module, out WaferInfo[] slots) && slot >= 0 && slot < slots.Length;
            }
        }

        /// <summary>The slot's wafer; for a module or slot not subscribed, an empty WaferInfo that belongs to no slot.</summary>
        public WaferInfo GetWafer(ModuleName module, int slot)
        {
            lock (_locker)
            {
                return Slot(module, slot) ?? new WaferInfo();
            }
        }

        public bool CheckHasWafer(ModuleName module, int slot)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                return wafer != null && !wafer.IsEmpty;
            }
        }

        public bool CheckNoWafer(ModuleName module, int slot)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                return wafer != null && wafer.IsEmpty;
            }
        }

        /// <summary>Puts a wafer of the given status in the slot (keeping the size set for it); null if the slot is not subscribed.</summary>
        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                if (wafer == null)
                {
                    LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, module, $"CreateWafer: {module} slot {slot + 1} is not a wafer location");
                    return null;
                }
                wafer.Status = status;
                wafer.InnerId = System.Guid.NewGuid();
                wafer.Station = wafer.OriginStation = (int)module;
                wafer.Slot = wafer.OriginSlot = slot;
                wafer.WaferOrigin = $"{ModuleHelper.Name(module)}.{slot + 1:D2}";
                return wafer;
            }
        }

        /// <summary>Empties count slots from startSlot on (slots beyond the module's last are skipped).</summary>
        public void DeleteWafer(ModuleName module, int startSlot, int count = 1)
        {
            lock (_locker)
            {
                if (!_locations.TryGetValue(module, out WaferInfo[] slots))
                    return;
                for (int i = startSlot; i < startSlot + count && i < slots.Length; i++)
                {
                    if (i >= 0)
                        slots[i] = new WaferInfo();
                }
            }
        }

        public void UpdateWaferSize(ModuleName module, int slot, WaferSize size)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                if (wafer != null)
                    wafer.Size = size;
            }
        }

        /// <summary>Moves the wafer from one slot to another; refused (logged) if the source is empty or the destination occupied.</summary>
        public void WaferMoved(ModuleName moduleFrom, int slotFrom, ModuleName moduleTo, int slotTo)
        {
            lock (_locker)
            {
                WaferInfo from = Slot(moduleFrom, slotFrom);
                WaferInfo to = Slot(moduleTo, slotTo);
                if (from == null || to == null || from.IsEmpty || !to.IsEmpty)
                {
                    LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, moduleFrom,
                        $"Wafer move from {moduleFrom} slot {slotFrom + 1} to {moduleTo} slot {slotTo + 1} is invalid");
                    return;
                }
                _locations[moduleTo][slotTo] = from;
                _locations[moduleFrom][slotFrom] = new WaferInfo();
                from.Station = (int)moduleTo;
                from.Slot = slotTo;
            }
        }

        /// <summary>The same check with the module given by its name (an unknown name has no wafer).</summary>
        public bool CheckHasWafer(string module, int slot)
        {
            return System.Enum.TryParse(module, out ModuleName m) && CheckHasWafer(m, slot);
        }

        /// <summary>The wafer of the module's first slot (a single-slot module such as a chamber).</summary>
        public WaferInfo GetWafer(ModuleName module) => GetWafer(module, 0);

        /// <summary>A slot of the module holds a wafer.</summary>
        public bool CheckHasWafer(ModuleName module)
        {
            lock (_locker)
            {
                return _locations.TryGetValue(module, out WaferInfo[] slots) && System.Array.Exists(slots, w => !w.IsEmpty);
            }
        }

        /// <summary>The module is a wafer location and none of its slots holds a wafer.</summary>
        public bool CheckNoWafer(ModuleName module)
        {
            lock (_locker)
            {
                return _locations.TryGetValue(module, out WaferInfo[] slots) && System.Array.TrueForAll(slots, w => w.IsEmpty);
            }
        }

        /// <summary>The slot of the robot blade holds no wafer.</summary>
        public bool CheckNoWafer(ModuleName module, Torrozo.Sorter.Common.Hand hand)
        {
            return CheckNoWafer(module, (int)hand);
        }

        /// <summary>The slot holds a wafer of the given status.</summary>
        public bool CheckWafer(ModuleName module, int slot, WaferStatus status)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                return wafer != null && !wafer.IsEmpty && wafer.Status == status;
            }
        }

        /// <summary>The module's slots in order (empty ones included); none for a module not subscribed.</summary>
        public List<WaferInfo> GetWafers(ModuleName module)
        {
            lock (_locker)
            {
                return _locations.TryGetValue(module, out WaferInfo[] slots) ? new List<WaferInfo>(slots) : new List<WaferInfo>();
            }
        }

        /// <summary>The wafers, wherever they are, that run in the named process job.</summary>
        public List<WaferInfo> GetWaferByProcessJob(string processJobName)
        {
            lock (_locker)
            {
                var result = new List<WaferInfo>();
                foreach (var slots in _locations.Values)
                {
                    foreach (var wafer in slots)
                    {
                        if (!wafer.IsEmpty && wafer.ProcessJob != null && wafer.ProcessJob.Name == processJobName)
                            result.Add(wafer);
                    }
                }
                return result;
            }
        }

        public void UpdateWaferProcessStatus(ModuleName module, int slot, EnumWaferProcessStatus status)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                if (wafer != null && !wafer.IsEmpty)
                    wafer.ProcessState = status;
            }
        }

        public void UpdateWaferChuckStatus(ModuleName module, int slot, EnumWaferChuckStatus status)
        {
            lock (_locker)
            {
                WaferInfo wafer = Slot(module, slot);
                if (wafer != null && !wafer.IsEmpty)
                    wafer.ChuckState = status;
            }
        }

        /// <summary>
        /// After a robot move that failed or timed out, the wafer may be at either end: it stays
        /// in the source slot and a copy (same InnerId) is put in the destination slot, so both
        /// hold it until an operator deletes the wrong one. Nothing is done when the source is
        /// empty or the destination is occupied or not a wafer location.
        /// </summary>
        public void CreateDuplicatedWafer(ModuleName source, int sourceSlot, ModuleName destination, int destinationSlot)
        {
            lock (_locker)
            {
                WaferInfo from = Slot(source, sourceSlot);
                WaferInfo to = Slot(destination, destinationSlot);
                if (from == null || to == null || from.IsEmpty || !to.IsEmpty)
                {
                    LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, source,
                        $"Can not mark the wafer of {source} slot {sourceSlot + 1} duplicated at {destination} slot {destinationSlot + 1}");
                    return;
                }
                var copy = from.Clone();
                copy.Station = (int)destination;
                copy.Slot = destinationSlot;
                _locations[destination][destinationSlot] = copy;
                LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, source,
                    $"Wafer {from.WaferOrigin} is now tracked both at {source} slot {sourceSlot + 1} and at {destination} slot {destinationSlot + 1}, delete the wrong one");
            }
        }

        /// <summary>
        /// False (logged) when a wafer of the moves is tracked in more than one slot, or two moves
        /// put their wafers in the same slot; a robot must not move a wafer whose place is unknown.
        /// </summary>
        public bool CheckDuplicatedWafersBeforeMove(IEnumerable<MECF.Framework.Common.Schedulers.MoveItem> moves)
        {
            lock (_locker)
            {
                var destinations = new HashSet<(ModuleName, int)>();
                foreach (var move in moves)
                {
                    WaferInfo wafer = Slot(move.SourceModule, move.SourceSlot);
                    if (wafer != null && !wafer.IsEmpty && CountOf(wafer.InnerId) > 1)
                    {
                        LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, move.SourceModule,
                            $"Wafer {wafer.WaferOrigin} at {move.SourceModule} slot {move.SourceSlot + 1} is duplicated, can not move it");
                        return false;
                    }
                    if (!destinations.Add((move.DestinationModule, move.DestinationSlot)))
                    {
                        LOG.Write(eEvent.ERR_WAFER_MANAGER_FAILED, move.DestinationModule,
                            $"Two wafers are to be moved to {move.DestinationModule} slot {move.DestinationSlot + 1}");
                        return false;
                    }
                }
                return true;
            }
        }

        private int CountOf(System.Guid innerId)
        {
            int count = 0;
            foreach (var slots in _locations.Values)
            {
                foreach (var wafer in slots)
                {
                    if (!wafer.IsEmpty && wafer.InnerId == innerId)
                        count++;
                }
            }
            return count;
        }

        /// <summary>True when one wafer (InnerId) is tracked in more than one slot.</summary>
        public bool HasDuplicatedWafer
        {
            get
            {
                lock (_locker)
                {
                    var seen = new HashSet<System.Guid>();
                    foreach (var slots in _locations.Values)
                    {
                        foreach (var wafer in slots)
                        {
                            if (!wafer.IsEmpty && !seen.Add(wafer.InnerId))
                                return true;
                        }
                    }
                    return false;
                }
            }
        }

        private WaferInfo Slot(ModuleName module, int slot)
        {
            if (_locations.TryGetValue(module, out WaferInfo[] slots) && slot >= 0 && slot < slots.Length)
                return slots[slot];
            return null;
        }
    }
}
