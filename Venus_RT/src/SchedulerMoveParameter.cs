/*
 * Carries robot transfer parameters for the scheduler. Position pairs a module with a slot.
 * MoveParam and SwapParam have identical shapes: each holds a source and a destination Position
 * plus an arm and a wafer size, and their read-only module and slot accessors read straight
 * through to the stored Position objects. ExtendParam names a module, an extend position and an
 * arm, all settable.
 */
using System.IO;
using Torrozo.Sorter.Common;
using Torrozo.Core.Common;
using MECF.Framework.Common.Equipment;

namespace Venus_RT
{
    public class Position
    {
        public ModuleName Module { get; set; }

        public byte Slot { get; set; }
    }
    class MoveParam
    {
        /// <summary>
        /// Reads through SrcPos; if SrcPos is null, this getter and SrcSlot throw
        /// NullReferenceException.
        /// </summary>
        public ModuleName SrcModule
        {
            get { return SrcPos.Module; }
        }
        public byte SrcSlot
        {
            get { return SrcPos.Slot; }
        }

        public ModuleName DestModule
        {
            get { return DestPos.Module; }
        }

        public byte DestSlot
        {
            get { return DestPos.Slot; }
        }

        public WaferSize WaferSize { get; set; }

        /// <summary>
        /// Get-only, so only a constructor can set it; the Position-pair constructor leaves it at
        /// its default.
        /// </summary>
        public Hand Arm { get; }

        /// <summary>
        /// The initializers give each instance its own Position objects, which the value
        /// constructors fill in place.
        /// </summary>
        public Position SrcPos { get; } = new Position();
        public Position DestPos { get; } = new Position();

        /// <summary>
        /// Stores the given objects themselves, so later edits through either reference are seen in
        /// both. Arm and WaferSize keep their default values.
        /// </summary>
        public MoveParam(Position src, Position dest)
        {
            SrcPos = src;
            DestPos = dest;
        }
        /// <summary>
        /// Fills the Position objects created by the initializers rather than replacing them.
        /// </summary>
        public MoveParam(ModuleName srcMod, byte srcSlot, ModuleName destMod, byte destSlot, Hand arm, WaferSize ws)
        {
            SrcPos.Module = srcMod;
            SrcPos.Slot = srcSlot;
            DestPos.Module = destMod;
            DestPos.Slot = destSlot;
            Arm = arm;
            WaferSize = ws;
        }

        /// <summary>
        /// Integer form: each value is cast to its enum or to byte without a range check. In the
        /// default unchecked context, a slot of 300 becomes 44.
        /// </summary>
        public MoveParam(int p0, int p1, int p2, int p3, int arm, int ws)
        {
            SrcPos.Module = (ModuleName)p0;
            SrcPos.Slot = (byte)p1;
            DestPos.Module = (ModuleName)p2;
            DestPos.Slot = (byte)p3;
            Arm = (Hand)arm;
            WaferSize = (WaferSize)ws;
        }
    }

    class SwapParam
    {
        public ModuleName SrcModule
        {
            get { return SrcPos.Module; }
        }
        public byte SrcSlot
        {
            get { return SrcPos.Slot; }
        }

        public ModuleName DestModule
        {
            get { return DestPos.Module; }
        }

        public byte DestSlot
        {
            get { return DestPos.Slot; }
        }

        public WaferSize WaferSize { get; set; }

        public Hand Arm { get; }

        public Position SrcPos { get; } = new Position();
        public Position DestPos { get; } = new Position();

        public SwapParam(Position src, Position dest)
        {
            SrcPos = src;
            DestPos = dest;
        }
        public SwapParam(ModuleName srcMod, byte srcSlot, ModuleName destMod, byte destSlot, Hand arm, WaferSize ws)
        {
            SrcPos.Module = srcMod;
            SrcPos.Slot = srcSlot;
            DestPos.Module = destMod;
            DestPos.Slot = destSlot;
            Arm = arm;
            WaferSize = ws;
        }
        /// <summary>
        /// Applies the same unchecked casts as MoveParam's integer constructor.
        /// </summary>
        public SwapParam(int p0, int p1, int p2, int p3, int arm, int ws)
        {
            SrcPos.Module = (ModuleName)p0;
            SrcPos.Slot = (byte)p1;
            DestPos.Module = (ModuleName)p2;
            DestPos.Slot = (byte)p3;
            Arm = (Hand)arm;
            WaferSize = (WaferSize)ws;
        }
    }

    class ExtendParam
    {
        public ModuleName Module { get; set; }
        public ExtendPos Pos { get; set; }
        public Hand Arm { get; set; }
    }

    internal static class Extension
    {
        /// <summary>
        /// Returns LPToPM for every MoveParam, whatever its modules and slots.
        /// </summary>
        public static MovePath Path(this MoveParam mp)
        {
            return MovePath.LPToPM;
        }
    }
}
