namespace Venus_RT.Devices
{
    /// <summary>
    /// Single-letter and short command codes for the matcher. Each value must match the device's
    /// command set exactly.
    /// </summary>
    internal static class AdTecMatchMessage
    {
        /// <summary>
        /// 预设
        /// </summary>
        public const string PRESET = "G";

        /// <summary>
        /// 自动(闭环)
        /// </summary>
        public const string AUTO = "L";

        /// <summary>
        /// 手动(开环)
        /// </summary>
        public const string MANUAL = "M";

        /// <summary>
        /// 预设值写入EEPROM
        /// </summary>
        public const string PRESET_MEM = "P";

        /// <summary>
        /// Start 实时查询
        /// </summary>
        public const string START_QUERY = "S3";

        /// <summary>
        /// Stop 实时查询
        /// </summary>
        public const string STOP_QUERY = "SP";

        /// <summary>
        /// WRITE_POS and READ_POS begin with '$', unlike the plain letter commands above. Callers
        /// must not strip that prefix.
        /// </summary>
        public const string WRITE_POS = "$APGR";
        public const string READ_POS = "$APRR";
        /// <summary>
        /// The casing differs from the other constants. Callers reference these by name as they
        /// stand.
        /// </summary>
        public const string Read_MUL = "R46";
        public const string Read_DIV = "R47";
    }
}
