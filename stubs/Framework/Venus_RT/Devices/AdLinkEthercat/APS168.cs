// Stand-in for the AdLink motion/EtherCAT board's native library wrapper (APS168, a vendor native library that isn't here). No shipped configuration has the board, so this reports no board: APS_initial finds none and every board call fails.
namespace Venus_RT.Devices.AdLinkEthercat
{
    /// <summary>
    /// The board calls the program makes. <see cref="APS_initial"/> succeeds with no board present
    /// (an empty board mask); every call on a board returns <see cref="ERR_NO_BOARD"/> and leaves
    /// its output arguments untouched.
    /// </summary>
    public static class APS168
    {
        /// <summary>Returned by every call that needs a board.</summary>
        public const int ERR_NO_BOARD = -1;

        public static int APS_initial(ref int boardIdInBits, int mode)
        {
            boardIdInBits = 0;
            return 0;
        }

        public static int APS_get_card_name(int boardId, ref int cardName)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_get_first_axisId(int boardId, ref int startAxisId, ref int totalAxisNum)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_start_field_bus(int boardId, int busNo, int startAxisId)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_set_field_bus_sdo(int boardId, int busNo, int modNo, ushort odIndex, ushort odSubIndex, byte[] data, uint dataLen, uint timeout, uint flag)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_get_field_bus_sdo(int boardId, int busNo, int modNo, ushort odIndex, ushort odSubIndex, byte[] data, uint dataLen, ref uint outDataLen, uint timeout, uint flag)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_set_field_bus_pdo(int boardId, int busNo, ushort index, ushort subIndex, uint value)
        {
            return ERR_NO_BOARD;
        }

        public static int APS_get_field_bus_pdo(int boardId, int busNo, ushort index, ushort subIndex, ref uint value)
        {
            return ERR_NO_BOARD;
        }
    }
}
