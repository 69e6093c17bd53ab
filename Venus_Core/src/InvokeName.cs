/*
 * Holds the fixed operation-name strings for the System, LLA, LLB and TM modules, one region per
 * module, and nothing else. The class has no fields, methods or state, so there is no call order
 * to keep. Each identifier is its string value with every dot turned into an underscore, so
 * "LLB.LiftUp" is LLB_LiftUp.
 */
namespace Venus_Core
{
    /// <summary>
    /// Operation names sent to the controller, in "Module.Operation" form.
    /// </summary>
    public class InvokeName
    {
        #region System

        /// <summary>
        /// Every value here is a const, so C# copies it into each assembly that reads it. After
        /// changing a value, rebuild those assemblies, or they keep sending the old string.
        /// </summary>
        public const string System_SetAutoMode = "System.SetAutoMode";
        public const string System_SetManualMode = "System.SetManualMode";

        /// <summary>
        /// This creates a job without starting it; System_StartJob starts it.
        /// </summary>
        public const string System_CreateJob = "System.CreateJob";
        public const string System_StartJob = "System.StartJob";
        public const string System_StopJob = "System.StopJob";
        public const string System_PauseJob = "System.PauseJob";
        public const string System_ResumeJob = "System.ResumeJob";
        public const string System_AbortJob = "System.AbortJob";

        /// <summary>
        /// HomeAll and AbortAll sit under System, separate from the per-module Home and Abort names
        /// below.
        /// </summary>
        public const string System_HomeAll = "System.HomeAll";
        public const string System_AbortAll = "System.AbortAll";
        public const string System_ReturnWafer = "System.ReturnWafer";
        public const string System_ManualTransfer = "System.ManualTransfer";
        public const string System_Reset = "System.Reset";
        public const string System_BuzzerOff = "System.BuzzerOff";
        #endregion

        #region LLA

        public const string LLA_SetOnline = "LLA.SetOnline";
        public const string LLA_Home = "LLA.Home";
        public const string LLA_OpenDoor = "LLA.OpenDoor";
        public const string LLA_CloseDoor = "LLA.CloseDoor";
        public const string LLA_LiftUp = "LLA.LiftUp";
        public const string LLA_LiftDown = "LLA.LiftDown";
        public const string LLA_Pump = "LLA.Pump";
        public const string LLA_Vent = "LLA.Vent";
        public const string LLA_Purge = "LLA.Purge";
        public const string LLA_Abort = "LLA.Abort";
        /// <summary>
        /// Valve operations use the form "&lt;module&gt;.&lt;valve name&gt;.GVTurnValve", where the
        /// valve name itself ends with the module name.
        /// </summary>
        public const string LLA_SlowRoughValveLLA_GVTurnValve = "LLA.SlowRoughValveLLA.GVTurnValve";
        /// <summary>
        /// Traced through that form, valve FastRoughValveLLA in module LLA gives
        /// "LLA.FastRoughValveLLA.GVTurnValve", and the identifier
        /// LLA_FastRoughValveLLA_GVTurnValve replaces both dots with underscores.
        /// </summary>
        public const string LLA_FastRoughValveLLA_GVTurnValve = "LLA.FastRoughValveLLA.GVTurnValve";
        public const string LLA_FastVentValveLLA_GVTurnValve = "LLA.FastVentValveLLA.GVTurnValve";
        public const string LLA_ProfileVentValveLLA_GVTurnValve = "LLA.ProfileVentValveLLA.GVTurnValve";
        public const string LLA_EqualizationValveLLA_GVTurnValve = "LLA.EqualizationValveLLA.GVTurnValve";
        public const string LLA_TurboBackingValveLLA_GVTurnValve = "LLA.TurboBackingValveLLA.GVTurnValve";


        #endregion

        #region LLB
        /// <summary>
        /// Unlike the LLA region, this one defines no SetOnline or Purge name.
        /// </summary>
        public const string LLB_Home = "LLB.Home";
        public const string LLB_OpenDoor = "LLB.OpenDoor";
        public const string LLB_CloseDoor = "LLB.CloseDoor";
        public const string LLB_LiftUp = "LLB.LiftUp";
        public const string LLB_LiftDown = "LLB.LiftDown";
        public const string LLB_Pump = "LLB.Pump";
        public const string LLB_Vent = "LLB.Vent";
        public const string LLB_Abort = "LLB.Abort";
        /// <summary>
        /// Each LLB valve value holds the module name twice, as the prefix and as the end of the
        /// valve name, so both must change together if the module name changes.
        /// </summary>
        public const string LLB_SlowRoughValveLLB_GVTurnValve = "LLB.SlowRoughValveLLB.GVTurnValve";
        public const string LLB_FastRoughValveLLB_GVTurnValve = "LLB.FastRoughValveLLB.GVTurnValve";
        public const string LLB_FastVentValveLLB_GVTurnValve = "LLB.FastVentValveLLB.GVTurnValve";
        public const string LLB_ProfileVentValveLLB_GVTurnValve = "LLB.ProfileVentValveLLB.GVTurnValve";
        public const string LLB_EqualizationValveLLB_GVTurnValve = "LLB.EqualizationValveLLB.GVTurnValve";
        public const string LLB_TurboBackingValveLLB_GVTurnValve = "LLB.TurboBackingValveLLB.GVTurnValve";


        #endregion

        #region TM
        /// <summary>
        /// Slit valve operations of the transfer chamber.
        /// </summary>
        public const string TM_OpenSlitValve = "TM.OpenSlitValve";
        public const string TM_CloseSlitValve = "TM.CloseSlitValve";

        /// <summary>
        /// The TM valves follow the same GVTurnValve form, but TM has a single RoughValveTM in
        /// place of separate slow and fast rough valves, and it has no equalization valve.
        /// </summary>
        public const string TM_FastVentValveTM_GVTurnValve = "TM.FastVentValveTM.GVTurnValve";
        public const string TM_ProfileVentValveTM_GVTurnValve = "TM.ProfileVentValveTM.GVTurnValve";
        public const string TM_RoughValveTM_GVTurnValve = "TM.RoughValveTM.GVTurnValve";
        public const string TM_TurboBackingValveTM_GVTurnValve = "TM.TurboBackingValveTM.GVTurnValve";

        #endregion
    }
}
