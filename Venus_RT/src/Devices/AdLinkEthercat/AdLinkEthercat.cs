/*
 * Declares value types and one byte-backed enum whose field order, field widths and MarshalAs
 * lengths set the layout the interop marshaler uses to copy them to and from unmanaged memory.
 * They include status snapshots, module and object descriptions, point, line and arc records,
 * sampling settings and move settings. None carry behavior, so changing a field's type, order or
 * SizeConst changes the layout the native side receives. Most use the default sequential layout
 * with natural alignment, where padding appears before wider fields; a few declare Pack = 1. Byte
 * sizes quoted below are for that marshaled layout, and array fields start out null in a default
 * instance.
 */
namespace Venus_RT.Devices.AdLinkEthercat
{
    /// <summary>
    /// Holds a raw pointer, so its size follows process bitness: on 64-bit the pointer takes 8
    /// bytes, i32_ret sits at 8 and u8_asyncMode at 12, padded to 16 bytes; on 32-bit it is 12
    /// bytes.
    /// </summary>
    public struct ASYNCALL
    {
        /// <summary>
        /// Touching this field needs an unsafe context and a build with unsafe code enabled;
        /// nothing in this struct owns or releases what it points to.
        /// </summary>
        public unsafe void* h_event;

        public int i32_ret;

        public byte u8_asyncMode;
    }

    /// <summary>
    /// The doubles align to 8 bytes, so the ushort at offset 0 is followed by 6 padding bytes,
    /// DspCmdPos starts at 8 and the struct is 48 bytes.
    /// </summary>
    public struct DEBUG_DATA
    {
        public ushort ServoOffCondition;

        public double DspCmdPos;

        public double DspFeedbackPos;

        public double FpgaCmdPos;

        public double FpgaFeedbackPos;

        public double FpgaOutputVoltage;
    }

    public struct DEBUG_STATE
    {
        public ushort AxisState;

        public ushort GroupState;

        public ushort AxisSuperState;
    }

    /// <summary>
    /// Two 32-bit words side by side, 8 bytes; the struct does not combine them into one value.
    /// </summary>
    public struct DI_DATA_EX
    {
        public uint Di_ValueL;
        
        public uint Di_ValueH;
    }

    public struct DO_DATA_EX
    {
        public uint Do_ValueL;
        
        public uint Do_ValueH;
    }

    /// <summary>
    /// Every field is a 4-byte int or int array except Name, so no padding arises: 16 bytes of
    /// header, 256 each for the two axis arrays, 128 for All_ModuleType, 132 for each
    /// count-plus-array group and 128 for Name under the default ANSI character set, 1312 bytes in
    /// all.
    /// </summary>
    public struct EC_MODULE_INFO
    {
        public int VendorID;

        public int ProductCode;

        public int RevisionNo;

        public int TotalAxisNum;

        /// <summary>
        /// ByValArray embeds exactly 0x40 ints inline; allocate the array before marshaling, since
        /// an array shorter than SizeConst makes the marshaler throw.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public int[] Axis_ID;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public int[] Axis_ID_manual;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] All_ModuleType;
        
        /// <summary>
        /// The count is a separate int; nothing here keeps it within the 0x20 slots of
        /// DI_ModuleType, so check it before indexing.
        /// </summary>
        public int DI_ModuleNum;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] DI_ModuleType;
        
        public int DO_ModuleNum;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] DO_ModuleType;
        
        public int AI_ModuleNum;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] AI_ModuleType;
        
        public int AO_ModuleNum;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] AO_ModuleType;

        /// <summary>
        /// ByValTStr reserves 0x80 characters inline and the marshaler always writes a terminating
        /// null, so at most 127 characters survive and longer strings are truncated.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 0x80)]
        public string Name;
    }

    /// <summary>
    /// Same three-int header as EC_MODULE_INFO, then a count and a fixed block of 0x20 ints, 144
    /// bytes.
    /// </summary>
    public struct EC_Sub_MODULE_INFO
    {
        public int VendorID;

        public int ProductCode;

        public int RevisionNo;

        public int TotalSubModuleNum;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] SubModuleID;
    }

    /// <summary>
    /// Text fields here are raw byte buffers, not strings, so callers convert them to text
    /// themselves; 0x80 + 4 + 4 + 0x40 gives 200 bytes.
    /// </summary>
    public struct EC_Sub_MODULE_OD_INFO
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x80)]
        public byte[] DataName;

        public int BitLength;

        public int DataType;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] DataTypeName;
    }

    /// <summary>
    /// Backed by byte with explicit values 0 to 5; casting any other byte to this type still
    /// compiles and yields an unnamed value, so validate before switching on it.
    /// </summary>
    public enum E_ActionType : byte
    {
        E_ACTION_TYPE_NOP = 0,
        E_ACTION_TYPE_TR = 1,
        E_ACTION_TYPE_TA = 2,
        E_ACTION_TYPE_SR = 3,
        E_ACTION_TYPE_SA = 4,
        E_ACTION_TYPE_DWELL = 5,
    }

    /// <summary>
    /// A double at 0 and an int at 8, padded to 16 bytes because the struct aligns to its double.
    /// </summary>
    public struct LATCH_POINT
    {
        public double position;
        
        public int ltcSrcInBit;
    }

    public struct LPSTS
    {
        public uint MotionLoopLoading;

        public uint HostLoopLoading;

        public uint MotionLoopLoadingMax;

        public uint HostLoopLoadingMax;
    }

    /// <summary>
    /// Four doubles then a uint: 36 bytes of data padded to 40.
    /// </summary>
    public struct MCMP_POINT
    {
        public double axisX;
        public double axisY;
        public double axisZ;
        public double axisU;
        public uint chInBit;
    }

    /// <summary>
    /// DataTypeNum at 0, DataTypeName at 4, BitLen at 68, then seven 0x40-byte buffers from 72, 520
    /// bytes in all.
    /// </summary>
    public struct OD_DESC_ENTRY
    {
        public uint DataTypeNum;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] DataTypeName;
        public uint BitLen;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] Description;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] Access;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] PdoMapInfo;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] UnitType;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] DefaultValue;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] MinValue;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x40)]
        public byte[] MaxValue;
    }

    /// <summary>
    /// The uint after DataType aligns to 4, so 2 padding bytes put ByteSize at offset 4; NameArr
    /// starts at 16 and the struct is 144 bytes.
    /// </summary>
    public struct PDO_OFFSET
    {
        public ushort DataType;

        public uint ByteSize;

        public uint ByteOffset;

        public uint Index;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] NameArr;
    }

    /// <summary>
    /// Four padding bytes after u32_opt put f64_x at 8; f64_acc, f64_dec, f64_vi, f64_vm, f64_ve
    /// and t must each be allocated with 4 elements before marshaling.
    /// </summary>
    public struct PNT_DATA_2D_EXT
    {
        public uint u32_opt;

        public double f64_x;

        public double f64_y;

        public double f64_theta;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] f64_acc;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] f64_dec;

        public int crossover;

        public int Iboundary;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] f64_vi;
        
        public uint vi_cmpr;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] f64_vm;
        
        public uint vm_cmpr;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] f64_ve;
        
        public uint ve_cmpr;

        public int Eboundary;

        public double f64_dist;

        public double f64_angle;

        public double f64_radius;

        public int i32_arcstate;

        public uint spt;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public double[] t;
        
        public int HorizontalFlag;
        
        public int VerticalFlag;
    }

    /// <summary>
    /// Pack = 1 removes padding; with only ints the layout is 9 consecutive ints, 36 bytes: i32_pos
    /// (4), i32_maxSpeed, i32_endPos (2), i32_dir, i32_opt.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct POINT_DATA3
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public int[] i32_pos;
        
        public int i32_maxSpeed;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public int[] i32_endPos;
        
        public int i32_dir;
        
        public int i32_opt;
    }

    /// <summary>
    /// Integer variant, 16 bytes; POS_DATA_2D_F64 holds the same fields as doubles and, with 4
    /// padding bytes behind u32_opt, takes 32.
    /// </summary>
    public struct POS_DATA_2D
    {
        public uint u32_opt;
        
        public int i32_x;
        
        public int i32_y;
        
        public int i32_theta;
    }

    public struct POS_DATA_2D_F64
    {
        public uint u32_opt;

        public double f64_x;

        public double f64_y;

        public double f64_theta;
    }

    /// <summary>
    /// Adds crpi after the doubles, 36 bytes of data padded to 40, while the integer
    /// POS_DATA_2D_RPS stays at 20.
    /// </summary>
    public struct POS_DATA_2D_F64_RPS
    {
        public uint u32_opt;

        public double f64_x;
        
        public double f64_y;
        
        public double f64_theta;

        public uint crpi;
    }

    public struct POS_DATA_2D_RPS
    {
        public uint u32_opt;

        public int i32_x;
        
        public int i32_y;
        
        public int i32_theta;
        
        public uint crpi;
    }

    /// <summary>
    /// Index fills offsets 0 and 1, then 6 padding bytes align Center to 8; Center ends at 24 and
    /// Angle fills 24 to 32.
    /// </summary>
    public struct PTA2CA
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Index;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public double[] Center;
        
        public double Angle;
    }

    /// <summary>
    /// Starts like PTA2CA, with End from 24 to 40 and Dir as a short at 40, padded to 48 bytes.
    /// </summary>
    public struct PTA2CE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Index;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public double[] Center;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 2)]
        public double[] End;
        
        public short Dir;
    }

    /// <summary>
    /// Index takes 3 bytes, padding runs to 8, Center and Normal take 24 bytes each and Angle sits
    /// at 56, 64 bytes total; each array needs 3 elements.
    /// </summary>
    public struct PTA3CA
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Index;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Center;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Normal;

        public double Angle;
    }

    public struct PTA3CE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Index;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Center;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] End;

        public short Dir;
    }

    public struct PTDWL
    {
        public double DwTime;
    }

    /// <summary>
    /// Follows the PTA3CA layout and adds DeltaH and FinalR after Angle, reaching 80 bytes.
    /// </summary>
    public struct PTHCA
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Index;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Center;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Normal;

        public double Angle;

        public double DeltaH;

        public double FinalR;
    }

    /// <summary>
    /// Center, Normal and End occupy 8 to 80 and the short Dir at 80 is padded to 88 bytes.
    /// </summary>
    public struct PTHCE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Index;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Center;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] Normal;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] End;
        
        public short Dir;
    }

    /// <summary>
    /// Pack = 1 with 7 ints gives 28 bytes; nothing here limits Dimension to the 6 slots of
    /// AxisArr.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct PTINFO
    {
        public int Dimension;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public int[] AxisArr;
    }

    /// <summary>
    /// Dim at 0, 4 padding bytes, then 6 doubles from 8, 56 bytes; Dim is not bounded against Pos
    /// here.
    /// </summary>
    public struct PTLINE
    {
        public int Dim;
        
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public double[] Pos;
    }

    /// <summary>
    /// Three ushorts fill 6 bytes and 2 padding bytes align RunningCnt to 8, 12 bytes in all.
    /// </summary>
    public struct PTSTS
    {
        public ushort BitSts;
        
        public ushort PntBufFreeSpace;
        
        public ushort PntBufUsageSpace;
        
        public uint RunningCnt;
    }

    /// <summary>
    /// Four ints plus 0x10 sourceByCh entries, 80 bytes; SAMP_PARAM_ADV has the same header with
    /// 0x20 entries, 144 bytes, so the two are not interchangeable.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SAMP_PARAM
    {
        public int rate;
        
        public int edge;
        
        public int level;
        
        public int trigCh;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x10)]
        public int[] sourceByCh;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct SAMP_PARAM_ADV
    {
        public int rate;
        
        public int edge;
        
        public int level;
        
        public int trigCh;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x20)]
        public int[] sourceByCh;
    }

    /// <summary>
    /// The byte CmdType is followed by 7 padding bytes so Pos starts at 8; seven doubles bring the
    /// size to 64.
    /// </summary>
    public struct STR_MOVE_SETTING
    {
        public byte CmdType;

        public double Pos;
        
        public double Vs;
        
        public double Vm;
        
        public double Ve;
        
        public double Acc;
        
        public double Dec;
        
        public double MiliSecond;
    }

    /// <summary>
    /// Five named ints, 20 bytes, whereas the 8-channel and ADV variants keep their data in arrays
    /// of 8 and 0x10 ints, 36 and 68 bytes.
    /// </summary>
    public struct STR_SAMP_DATA_4CH
    {
        public int tick;
        
        public int data0;
        
        public int data1;
        
        public int data2;
        
        public int data3;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct STR_SAMP_DATA_8CH
    {
        public int tick;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
        public int[] data;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct STR_SAMP_DATA_ADV
    {
        public int tick;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 0x10)]
        public int[] data;
    }

    /// <summary>
    /// Four ints then a double at 16, 24 bytes.
    /// </summary>
    public struct Speed_profile
    {
        public int VS;

        public int Vmax;
        
        public int Acc;
        
        public int Dec;
        
        public double s_factor;
    }

    /// <summary>
    /// Four padding bytes after outputPinInBit put position_f64 at 8; position_I32 at 16 is padded
    /// out to 24.
    /// </summary>
    public struct TCMP_EX_POINT
    {
        public int outputPinInBit;

        public double position_f64;
        
        public int position_I32;
    }

    public struct TSK_INFO
    {
        public ushort State;

        public ushort RunTimeErr;

        public ushort IP;

        public ushort SP;

        public ushort BP;

        public ushort MsgQueueSts;
    }
}
