/*
 * Holds endpoint-detection settings sent to the EPD service. EPDColumn carries one parameter set:
 * timing, algorithm, criteria, flags, and eight wavelength and binning slots. EPDConfig groups
 * three such columns with a parameter count and a logic string. Both are data contracts, and
 * FaultIfNoEPDTrigger has no DataMember attribute, so it is not serialized with the rest.
 */
using Torrozo.Core.Common;
using System.Runtime.Serialization;

namespace EPInterface.Datas
{
    [DataContract]
    public class EPDColumn
    {
        [DataMember]
        public bool bNormalization { get; set; }
        [DataMember]
        public bool bControl { get; set; }
        [DataMember]
        public bool bPostponePercent { get; set; }
        [DataMember]
        public bool bEvtTrigger { get; set; }
        [DataMember]
        public bool bCriteriaPercent { get; set; }
        [DataMember]
        public int nCCDExposureTime { get; set; }
        [DataMember]
        public int nPreFilterTime { get; set; }
        [DataMember]
        public int nPostFilterTime { get; set; }
        [DataMember]
        public AlgorithmType algorithmType { get; set; }
        [DataMember]
        public double nCriteria { get; set; }
        [DataMember]
        public int nDelayTime { get; set; }
        [DataMember]
        public int nValidationTime { get; set; }
        [DataMember]
        public int nTimeWindow { get; set; }
        [DataMember]
        public int nMinimalTime { get; set; }
        [DataMember]
        public int nPostponeTime { get; set; }
        [DataMember]
        public int nValidationValue { get; set; }
        [DataMember]
        public int nRefractionIndex { get; set; }
        [DataMember]
        public float fEtchAmount { get; set; }
        /// <summary>
        /// Fixed at eight entries by the constructor, which EPDDevice fills by index from 0 to 3.
        /// </summary>
        [DataMember]
        public ushort[] nWaveLength { get; set; }
        [DataMember]
        public ushort[] nBinning { get; set; }
        [DataMember]
        public string cPSMode { get; set; }
        [DataMember]
        public string cFunc { get; set; }

        /// <summary>
        /// Only the two arrays are allocated, each with eight entries; the strings stay null and
        /// the numbers zero until set.
        /// </summary>
        public EPDColumn()
        {
            nWaveLength = new ushort[8];
            nBinning = new ushort[8];
        }
    }

    [DataContract]
    public class EPDConfig
    {
        [DataMember]
        public int nParameterCount { get; set; }
        /// <summary>
        /// A public field rather than a property, yet it still serializes because it carries
        /// DataMember.
        /// </summary>
        [DataMember]
        public EPDColumn[] Columns;

        /// <summary>
        /// Without DataMember, this value is not carried when the config is serialized.
        /// </summary>
        public bool FaultIfNoEPDTrigger { get; set; }

        [DataMember]
        public string cLogic { get; set; }

        /// <summary>
        /// Fills all three slots so callers can set members of Columns[0] to Columns[2] without
        /// null checks; nParameterCount stays zero until a caller sets it.
        /// </summary>
        public EPDConfig()
        {
            Columns = new EPDColumn[3];
            for (int i = 0; i < Columns.Length; ++i)
            {
                Columns[i] = new EPDColumn();
            }
        }
    }
}
