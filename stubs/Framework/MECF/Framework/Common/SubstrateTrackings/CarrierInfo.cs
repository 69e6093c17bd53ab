// Stand-in for the maker's framework: MECF.Framework.Common.SubstrateTrackings.CarrierInfo, what the carrier manager knows of one location.
using System;

namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>A location's carrier: IsEmpty when none is there (InnerId then Guid.Empty).</summary>
    public class CarrierInfo
    {
        public bool IsEmpty { get; set; } = true;

        /// <summary>Set when the carrier is created, unique per carrier.</summary>
        public Guid InnerId { get; set; } = Guid.Empty;

        public string CarrierId { get; set; } = string.Empty;
    }
}
