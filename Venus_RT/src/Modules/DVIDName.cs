namespace Venus_RT.Modules
{
    /// <summary>
    /// Field name constants used as report variable keys; each value equals its name.
    /// </summary>
    public  class DVIDName
    {
        /// <summary>
        /// 事件名称
        /// </summary>
        public const string EventName = "EventName";
        /// <summary>
        /// 批次号
        /// </summary>
        public const string LotID = "LotID";
        /// <summary>
        /// 配方名
        /// </summary>
        public const string RecipeID = "RecipeID";
        /// <summary>
        /// 作业名
        /// </summary>
        public const string JobID = "JobID";
        public const string PortID = "PortID";
        /// <summary>
        /// 在Carrier中有晶圆的Map
        /// </summary>
        public const string SlotMap = "SlotMap";
        public const string SequenceID = "SequenceID";
        /// <summary>
        /// 站点名称
        /// </summary>
        public const string StationName = "StationName";
        /// <summary>
        /// 配方执行步骤
        /// </summary>
        public const string RecipeStepNumber = "RecipeStepNumber";
        /// <summary>
        /// 晶圆插槽号
        /// </summary>
        public const string SlotID = "SlotID";
        /// <summary>
        /// 目前处理的晶圆数量
        /// </summary>
        public const string ProcessedWaferCount = "ProcessedWaferCount";
        /// <summary>
        /// Carrier名称
        /// </summary>
        public const string CarrierID = "CarrierID";
        /// <summary>
        /// 自定义参数
        /// </summary>
        public const string TagData = "TagData";
        /// <summary>
        /// Key for the per-step summary reported when a recipe step ends.
        /// </summary>
        public const string RecipeStepEndDataSummary = "RecipeStepEndDataSummary";
        public  const string  WaferProcessResult = "WaferProcessResult";
    }
}
