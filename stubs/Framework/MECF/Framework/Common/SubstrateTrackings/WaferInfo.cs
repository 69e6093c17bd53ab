// Stand-in for the maker's framework: MECF.Framework.Common.SubstrateTrackings.WaferInfo, what the wafer manager knows of one slot.
using Torrozo.Core.Common;

namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>One slot's wafer: Status Empty means the slot holds none.</summary>
    public class WaferInfo
    {
        public WaferStatus Status { get; set; } = WaferStatus.Empty;

        public WaferSize Size { get; set; } = WaferSize.WAFER_SIZE_NULL;

        public bool IsEmpty => Status == WaferStatus.Empty;

        /// <summary>Unique per wafer, made when the wafer is created.</summary>
        public System.Guid InnerId { get; set; }

        /// <summary>Where the wafer is now (module as int, slot); set by the wafer manager.</summary>
        public int Station { get; set; }
        public int Slot { get; set; }

        /// <summary>Where the wafer was created (module as int, slot), its home in the carrier.</summary>
        public int OriginStation { get; set; }
        public int OriginSlot { get; set; }
        public string OriginCarrierID { get; set; } = string.Empty;

        /// <summary>The wafer's origin as text, e.g. "LP1.03".</summary>
        public string WaferOrigin { get; set; } = string.Empty;

        public EnumWaferProcessStatus ProcessState { get; set; } = EnumWaferProcessStatus.Idle;

        /// <summary>Whether the wafer is held on a chamber's chuck (set by the chamber through the wafer manager).</summary>
        public EnumWaferChuckStatus ChuckState { get; set; } = EnumWaferChuckStatus.Init;

        /// <summary>The process job the wafer runs in (null: none) and the index of its next sequence step.</summary>
        public MECF.Framework.Common.Jobs.ProcessJobInfo ProcessJob { get; set; }
        public int NextSequenceStep { get; set; }

        public string SequenceName { get; set; } = string.Empty;
        public string LotId { get; set; } = string.Empty;
        public string LotType { get; set; } = string.Empty;
        public string EAPWaferID { get; set; } = string.Empty;

        /// <summary>A copy of this record (the same wafer, InnerId included).</summary>
        public WaferInfo Clone() => (WaferInfo)MemberwiseClone();
    }
}
