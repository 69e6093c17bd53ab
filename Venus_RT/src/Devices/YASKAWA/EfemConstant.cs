using System.Collections.Generic;
using Venus_Core;

namespace Venus_RT.Devices.YASKAWA
{
    /// <summary>
    /// The command words of the EFEM controller protocol that JetEfem speaks (EfemMessage writes
    /// them, Extension.ToMessage reads them back). It stands beside Venus_Core.EfemConstant, whose
    /// table holds other words for some of the same commands ("LOAD" is a pick there, a load-port
    /// load here), so this protocol keeps its own. Each word must stay unique.
    /// </summary>
    public class EfemConstant
    {
        public static readonly Dictionary<EfemOperation, string> OperationString = new Dictionary<EfemOperation, string>
        {
            { EfemOperation.HOMING, "HOMING" },
            { EfemOperation.SONSR, "SONSR" },
            { EfemOperation.WFCHK, "WFCHK" },
            { EfemOperation.ABORT_ACTION, "ABORT" },
            { EfemOperation.ClearError, "ERROR" },
            { EfemOperation.LDMOV, "LDMOV" },
            { EfemOperation.PICK, "PICK" },
            { EfemOperation.PLACE, "PLACE" },
            { EfemOperation.GO, "GO" },
            { EfemOperation.GAC, "GAC" },
            { EfemOperation.MAPPING, "MAPPING" },
            { EfemOperation.GP, "GP" },
            { EfemOperation.ORIENT, "ORIENT" },
            { EfemOperation.STWR, "STWR" },
            { EfemOperation.LOAD, "LOAD" },
            { EfemOperation.UNLD, "UNLD" },
            { EfemOperation.CIDR, "CIDR" },
            { EfemOperation.DOCK, "DOCK" },
            { EfemOperation.UNDOCK, "UNDOCK" },
            { EfemOperation.CLAMP, "CLAMP" },
            { EfemOperation.UNCLAMP, "UNCLAMP" },
            { EfemOperation.THSET, "THSET" },
            { EfemOperation.INI, "INI" },
            { EfemOperation.MOTNTYP, "MOTNTYP" },
            { EfemOperation.SYSSTATUS, "SYSSTATUS" },
        };

        /// <summary>
        /// Reverse lookup by exact, case-sensitive match; any other word (or null) gives
        /// EfemOperation.Unknown, which JetEfem drops.
        /// </summary>
        public static EfemOperation ToOperation(string str)
        {
            foreach (var pair in OperationString)
            {
                if (pair.Value == str)
                {
                    return pair.Key;
                }
            }

            return EfemOperation.Unknown;
        }
    }
}
