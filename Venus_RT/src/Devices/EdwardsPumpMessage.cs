/*
 * Vocabulary for a text pump protocol: queries begin with "?", commands begin with "!", and EOF is
 * defined separately, so no string includes it. Some commands carry their argument digit inside
 * the constant (the C, P and F forms), while others are a bare letter. Integer parameter numbers
 * and the state, status and reply-mode enums sit beside the strings.
 */
namespace Venus_RT.Devices
{
    /// <summary>
    /// Idle is 0 and is therefore the value of an uninitialised EDPStatus.
    /// </summary>
    public enum EDPStatus { Idle, Running, Error} 
    /// <summary>
    /// The parameter numbers are not contiguous: 2, 5, 6, 9 and others have no named entry.
    /// </summary>
    internal static class EdwardsPumpControlSystemParameters
    {
        public const int System_Node = 1;
        public const int Dry_Pump_Current = 3;
        public const int Dry_Pump_Power = 4;
        public const int Booster_Current = 7;
        public const int Booster_Power = 8;
        public const int Dry_Pump_Control =11;
        public const int Dry_Pump_Run_hours=14;
        public const int Number_of_pump_starts=20;

    }
    internal static class EdwardsPumpMessage
    {
        //============== const =================================
        public const string EOF = "\r\n";
        //============ states ==================================
        public const string RESET = "/";
        /// <summary>
        /// Every query is a question mark followed by one letter.
        /// </summary>
        public const string QUERY_Alarm_Status = "?A";
        public const string QUERY_Bitfield_Status = "?B";
        public const string QUERY_Control_Status = "?C";
        public const string QUERY_Gas_ballast_Status = "?D";
        public const string QUERY_Gate_valve_Status = "?G";
        public const string QUERY_Nitrogen_supply_Status = "?N";
        public const string QUERY_On_process_Status = "?O";
        public const string QUERY_Pump_Status = "?P";
        public const string QUERY_Run_til_crash_Status = "?R";
        public const string QUERY_Inlet_purge_Status = "?U";
        public const string QUERY_Pump_node_type = "?T";
        public const string QUERY_Value = "?V";
        public const string QUERY_Serial_Number = "?S";
        public const string QUERY_Information = "?I";
        public const string QUERY_Format_mode = "?F";
        //============ commands =================================
        public const string COMMAND_Release_Control = "!C0";
        /// <summary>
        /// Taking and releasing control differ only in the trailing digit, 1 versus 0.
        /// </summary>
        public const string COMMAND_Take_Control = "!C1";
        public const string COMMAND_Gas_ballast = "!D";
        public const string COMMAND_Equipment = "!E";
        public const string COMMAND_Format_mode = "!F";
        public const string COMMAND_Gate_valve = "!G";
        public const string COMMAND_Reserved = "!L";
        public const string COMMAND_Simulation_mode = "!M";
        public const string COMMAND_Nitrogen_supply = "!N";
        public const string COMMAND_On_process = "!O";
        /// <summary>
        /// Pump switching reuses the P letter: 1 for switch on, and 0 and 2 for the two switch-off
        /// variants below.
        /// </summary>
        public const string COMMAND_Switch_on_Pump = "!P1";
        public const string COMMAND_Switch_off_Pump_Auto_shut_down = "!P0";
        public const string COMMAND_Switch_off_Pump_Fast_shut_down = "!P2";
        public const string COMMAND_Run_til_crash = "!R";
        public const string COMMAND_Reserved_do_not_use = "!T";
        public const string COMMAND_Inlet_purge = "!U";
        public const string COMMAND_Terminate_protocol = "!XO";
        /// <summary>
        /// SET_SHORT_REPLY and SET_LONG_REPLY are COMMAND_Format_mode followed by 0 or 1.
        /// </summary>
        public const string SET_SHORT_REPLY = "!F0";
        public const string SET_LONG_REPLY = "!F1";
    }

    /// <summary>
    /// ON is 0 and is the default; Unknown is the fifth member, with value 4.
    /// </summary>
    public enum EdwardsPumpState { ON, OFF, Connected, Disconnected, Unknown,ERROR }

    /// <summary>
    /// As integers, Long is 0 and Short is 1. That is the opposite of the digits in SET_LONG_REPLY
    /// ("!F1") and SET_SHORT_REPLY ("!F0"), so casting this enum does not give the format digit.
    /// </summary>
    public enum EdwardsReplyMode { Long, Short }
        
}
