/*
 * Maps each EfemOperation to the command word used for it, and maps words back to operations.
 * OperationString is the forward table. ToOperation scans its entries and returns the first key
 * whose word equals the input exactly, falling back to UnKnow. Every word in the table is
 * distinct, so the reverse lookup is unambiguous.
 */
using System.Collections.Generic;

namespace Venus_Core
{
    public class EfemConstant
    {
        /// <summary>
        /// Some words differ from the operation names: Pick sends LOAD while Load sends OPEN, and
        /// Clamp sends LOCK while Grip sends CLAMP.
        /// </summary>
        public static readonly Dictionary<EfemOperation, string> OperationString = new Dictionary<EfemOperation, string>
        {
            { EfemOperation.Ready, "READY" },
            { EfemOperation.Home, "INIT" },
            { EfemOperation.Orgsh, "ORGSH" },
            { EfemOperation.ClearError, "ERROR" },
            { EfemOperation.Map, "WAFSH" },
            { EfemOperation.GetWaferInfo, "MAPDT" },
            { EfemOperation.Pick, "LOAD" },
            { EfemOperation.Place, "UNLOAD" },
            { EfemOperation.Extend, "MPNT" },
            { EfemOperation.Align, "ALIGN" },
            { EfemOperation.SigStatus, "SIGSTAT" },
            { EfemOperation.Lift, "LIFT" },
            { EfemOperation.Light, "SIGOUT" },
            { EfemOperation.Abort, "ABORT" },
            { EfemOperation.Goto, "GOTO" },
            { EfemOperation.Load, "OPEN" },
            { EfemOperation.Unload, "CLOSE" },
            { EfemOperation.CarrierId, "CSTID" },
            { EfemOperation.Dock, "DOCK" },
            { EfemOperation.Undock, "UNDOCK" },
            { EfemOperation.Clamp, "LOCK" },
            { EfemOperation.Unclamp, "UNLOCK" },
            { EfemOperation.SetThickness, "THICKNESS" },
            { EfemOperation.StateTrack, "STATE" },
            { EfemOperation.Grip, "CLAMP" },
            { EfemOperation.EmsStop, "EMS" },
        };

        public static EfemOperation ToOperation(string str)
        {
            foreach(var pair in OperationString)
            {
                // The comparison is exact and case-sensitive: ToOperation("LOAD") returns Pick,
                // while "load", null or an unlisted word falls through to UnKnow.
                if(pair.Value == str)
                {
                    return pair.Key;
                }
            }

            return EfemOperation.UnKnow;
        }
    }
}
