// Stand-in for the maker's framework: Torrozo.Sorter.Common.Hand, the robot's blades.
namespace Torrozo.Sorter.Common
{
    /// <summary>
    /// A blade's value is its slot on the robot (Blade1 slot 0, Blade2 slot 1). Down and Up are
    /// the protocol's names for the same two blades: the EFEM controller calls Blade1 ARM2 (Down)
    /// and Blade2 ARM1 (Up).
    /// </summary>
    public enum Hand
    {
        Blade1 = 0,
        Blade2 = 1,
        Both = 2,
        Down = Blade1,
        Up = Blade2,

        // The schedulers' names for the same two blades (A, lower finger: slot 0; B, upper: slot 1).
        A = Blade1,
        B = Blade2,
        FingerA = Blade1,
        FingerB = Blade2,
        FingerLower = Blade1,
        FingerUpper = Blade2,

        // The EFEM and TM routines' names for the same two blades.
        Lower = Blade1,
        Upper = Blade2,
        A1 = Blade1,
        B1 = Blade2,
        UPPER = Blade2,
        LOWER = Blade1,

        /// <summary>No blade (none free, none chosen).</summary>
        None = 3,
        NoUse = None,

        // The manual transfer and cycle routines' names.
        /// <summary>Both blades together (a wafer task that has not picked its blade yet).</summary>
        DOUBLE = Both,
        ROBOT_A = Blade1,
        ROBOT_B = Blade2,
        NoHand = None,
        /// <summary>Whichever blade holds the wafer of the move; the robot scheduler picks it.</summary>
        ARM_WITHWAFER = 4,
        /// <summary>Whichever blade is free; the robot scheduler picks it.</summary>
        ARM_WITHOUTWAFER = 5,
    }
}
