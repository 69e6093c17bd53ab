/*
 * Defines two paired enum sets of wafer-robot motion codes, one for GuangChuan and one for
 * XinSong, with no other state. Each robot kind has an X set of origin, extend and retract codes
 * and a T set of origin plus target codes. Every set starts at 0 for its origin.
 */
namespace Venus_Core
{
    public class NiceRobotAction
    {
        public NiceRobotAction()
        {
        }

        /// <summary>
        /// Each Extend code is followed by its Retract code, so Extend1 = 1 and Retract1 = 2. These
        /// values match NiceXinSongWaferRobotXAction one for one.
        /// </summary>
        public enum NiceGuangChuanWaferRobotXAction
        {
            X_Origin = 0,
            Extend1 = 1,
            Retract1 = 2,
            Extend2 = 3,
            Retract2 = 4
        }

        public enum NiceGuangChuanWaferRobotTAction
        {
            T_Origin = 0,
            LLA = 1,
            LLB = 2,
            LP1 = 3,
            LP2 = 4,
            LP3 = 5,
            Aligner1 = 6
        }

        public enum NiceXinSongWaferRobotXAction
        {
            X_Origin = 0,
            Extend1 = 1,
            Retract1 = 2,
            Extend2 = 3,
            Retract2 = 4
        }

        /// <summary>
        /// Uses the same 0 to 6 range as the GuangChuan T set, but 3 to 6 name PMA to PMD instead
        /// of LP1 to Aligner1. The same number therefore names a different target for each robot
        /// kind.
        /// </summary>
        public enum NiceXinSongWaferRobotTAction
        {
            T_Origin = 0,
            LLA = 1,
            LLB = 2,
            PMA = 3,
            PMB = 4,
            PMC = 5,
            PMD = 6
        }
    }
}
