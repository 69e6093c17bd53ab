/*
 * Defines the EPD raw-data sample in two shapes. The first is a packed, fixed-size struct laid out
 * for marshaling to and from unmanaged memory. The second is a data-contract class holding the
 * same data except the counter, as settable properties for service transfer. The class constructor
 * sizes its arrays to the struct's fixed lengths.
 */
using Venus_Core;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace EPInterface.Data
{
    /// <summary>
    /// Pack = 1 removes padding, so the bytes are exactly the fields in order. The arrays are
    /// stored inline with fixed lengths: 1024 samples, then 32 region values, then 32 trend values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DataContract]
    public struct RawDataItem
    {
        [MarshalAs(UnmanagedType.I8)]
        public long Ticket;
        [MarshalAs(UnmanagedType.I4)]
        public int Counter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public ushort[] RawData;

        [MarshalAs(UnmanagedType.I4)]
        public int RegionNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public double[] RegionData;

        [MarshalAs(UnmanagedType.I4)]
        public int TrendNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public double[] TrendData;

        /// <summary>
        /// Computed once from the marshaled layout: 8 + 4 + 1024*2 + 4 + 32*8 + 4 + 32*8 = 2580
        /// bytes.
        /// </summary>
        public static readonly int Size = Marshal.SizeOf(typeof(RawDataItem));
    }

    [DataContract]
    public class CRawDataItem
    {
        [DataMember]
        public long Ticket { get; set; }
        [DataMember]
        public ushort[] RawData { get; set; }
        [DataMember]
        public int RegionNum { get; set; }
        [DataMember]
        public double[] RegionData { get; set; }
        [DataMember]
        public int TrendNum { get; set; }
        [DataMember]
        public double[] TrendData { get; set; }

        /// <summary>
        /// RegionNum and TrendNum start at 32 to match the allocated array lengths, and Ticket
        /// starts at zero.
        /// </summary>
        public CRawDataItem()
        {
            Ticket = 0;
            RawData = new ushort[1024];
            RegionNum = 32;
            RegionData = new double[32];
            TrendNum = 32;
            TrendData = new double[32];
        }
    }
}
