/*
 * Supplies a fallback transfer-module device in which every reading, check and action is virtual,
 * so a derived device can replace each one on its own. Its only active behavior is Initialize,
 * which registers four data keys whose callbacks read back through the virtual members. The
 * constant answers are not consistent with one another: the ATM and VAC flags are both false, the
 * slit-door flags say "not closed", and the slit-valve checks say both open and closed. Code built
 * on this base therefore needs each related group of members overridden together.
 */
using System;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs;
using Venus_RT.Devices.EFEM;
using Venus_RT.Modules;
using Torrozo.Core.Util;

namespace Venus_RT.Devices.TM
{
    /// <summary>
    /// This is a default transfer-module device: every reading is zero or false, valve setters
    /// report success, and actions do nothing. Subclasses override what the hardware supports.
    /// </summary>
    public class TMBase : BaseDevice, IDevice, ITM
    {

        /// <summary>
        /// ChamberPressure and ForelinePressure back two of the data keys registered in Initialize,
        /// so overriding either changes the value published under that key.
        /// </summary>
        public virtual double ChamberPressure { get { return 0; } }

        public virtual double ForelinePressure { get { return 0; } }

        /// <summary>
        /// Nothing in this class assigns this get-only auto-property, so it yields the default
        /// value of VentStatus unless a subclass overrides it.
        /// </summary>
        public virtual VentStatus VentStatus { get; }

        /// <summary>
        /// Each ATM flag and its VAC counterpart are separate constants, so both read false at the
        /// same moment; "not ATM" cannot be taken to mean "vacuum" here.
        /// </summary>
        public virtual bool IsTMATM { get { return false; } }
        public virtual bool IsVCEATM { get { return false; } }
        public virtual bool IsVCEAATM { get { return false; } }

        public virtual bool IsVCEBATM { get { return false; } }

        public virtual bool IsTMVAC { get { return false; } }

        public virtual bool IsVCEAVAC { get { return false; } }

        public virtual bool IsVCEBVAC { get { return false; } }

        public virtual bool IsVCEVAC { get { return false; } }

        public virtual bool IsPressureControl { get { return false; } }

        public virtual bool IsTMFastPumpOpen { get { return false; } }

        public virtual bool IsTMSoftPumpOpen { get { return false; } }

        public virtual bool IsTMFastVentOpen { get { return false; } }

        public virtual bool IsTMSoftVentOpen { get { return false; } }

        public virtual bool IsVCEAFastPumpOpen { get { return false; } }

        public virtual bool IsVCEBFastPumpOpen { get { return false; } }

        public virtual bool IsVCEASoftPumpOpen { get { return false; } }

        public virtual bool IsVCEBSoftPumpOpen { get { return false; } }

        public virtual bool IsVCEAFastVentOpen { get { return false; } }

        public virtual bool IsVCEBFastVentOpen { get { return false; } }

        public virtual bool IsVCEASoftVentOpen { get { return false; } }

        public virtual bool IsVCEBSoftVentOpen { get { return false; } }

        public virtual bool IsTMVentValveOpen { get { return false; } }

        public virtual bool IsVCEAVentValveOpen { get { return false; } }

        public virtual bool IsVCEBVentValveOpen { get { return false; } }

        /// <summary>
        /// These closed flags read false, while CheckSlitValveClose returns true, so the two ways
        /// of asking whether a door is closed disagree in the base.
        /// </summary>
        public virtual bool VCEASlitDoorClosed { get { return false; } }

        public virtual bool VCEBSlitDoorClosed { get { return false; } }

        public virtual bool PMASlitDoorClosed { get { return false; } }

        public virtual bool PMBSlitDoorClosed { get { return false; } }

        public virtual bool PMCSlitDoorClosed { get { return false; } }

        public virtual bool PMDSlitDoorClosed { get { return false; } }

        /// <summary>
        /// This is its own constant, not derived from the four PM flags above, so overriding those
        /// flags leaves it false.
        /// </summary>
        public virtual bool AllPMSlitDoorClosed { get { return false; } }

        /// <summary>
        /// TMPressure is a separate member from ChamberPressure, and only ChamberPressure is
        /// published by Initialize.
        /// </summary>
        public virtual double TMPressure { get { return 0; } }

        public virtual double VCEPressure { get { return 0; } }

        public virtual double VCEAPressure { get { return 0; } }

        public virtual double VCEBPressure { get { return 0; } }

        public virtual bool VCECassPresent { get { return false; } }
        public virtual bool VCEACassPresent { get { return false; } }

        public virtual bool VCEBCassPresent { get { return false; } }

        public virtual bool VCELOCKED { get { return false; } }

        public virtual bool VCEALOCKED { get { return false; } }

        public virtual bool VCEBLOCKED { get { return false; } }

        public virtual bool VCEProtrusion { get { return false; } }

        public virtual bool VCEAProtrusion { get { return false; } }

        public virtual bool VCEBProtrusion { get { return false; } }

        public virtual bool RobotNotExtendVCEA { get { return false; } }

        public virtual bool RobotNotExtendVCEB { get { return false; } }

        public virtual bool RobotNotExtendVCE { get { return false; } }

        /// <summary>
        /// PumpingState is also never assigned here, so it yields the default PumpState value
        /// unless overridden.
        /// </summary>
        public virtual PumpState PumpingState { get; }

        /// <summary>
        /// Module is used for all four base identifiers, so data keys are "&lt;module&gt;.IsAtm"
        /// and so on.
        /// </summary>
        public TMBase(string module) : base(module, module, module, module)
        { }

        /// <summary>
        /// The base identifiers all equal the module name, so Name is that module string and the
        /// keys become, for example, "TM.IsAtm" for module "TM".
        /// </summary>
        public virtual bool Initialize()
        {
            // The published values come from the virtual checks, so overrides in subclasses are
            // reflected automatically.
            DATA.Subscribe(Name + ".IsAtm", () => { return CheckAtm(); });
            // IsVacuum is not derived from IsAtm, so in the base both keys publish false.
            DATA.Subscribe(Name + ".IsVacuum", () => { return CheckVacuum(); });
            DATA.Subscribe(Name + ".ChamberPressure", () => { return ChamberPressure; });
            DATA.Subscribe(Name + ".ForelinePressure", () => { return ForelinePressure; });

            // The result is true unconditionally; registration failures are not reported through
            // this value.
            return true;
        }

        public virtual void CloseModuleAllValves(ModuleName module)
        {
        }

        public virtual bool CheckLidClosed()
        {
            return false;
        }

        /// <summary>
        /// CheckAtm is independent of IsTMATM, so overriding one does not change the other, and
        /// only CheckAtm reaches the published IsAtm key.
        /// </summary>
        public virtual bool CheckAtm()
        {
            return false;
        }

        public virtual bool CheckVacuum() { return false; }

        public virtual bool CheckIsPumping()
        {
            return false;
        }

        /// <summary>
        /// The module argument is ignored, so every VCE reads as not closed.
        /// </summary>
        public virtual bool VCESlitDoorClosed(ModuleName vcename)
        {
            return false;
        }

        /// <summary>
        /// The base reports success without acting, so callers cannot detect a missing override.
        /// </summary>
        public virtual bool SetFastVentValve(bool isOpen, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool SetSlowVentValve(bool isOpen, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool SetFastPumpValve(bool isOpen, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        public virtual bool SetSlowPumpValve(bool isOpen, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Callers must handle null; the base has no slit valves.
        /// </summary>
        public virtual IoSlitValve GetSlitValve(ModuleName module) { return null; }
        /// <summary>
        /// Success is reported for any module, even though GetSlitValve returns null for that same
        /// module.
        /// </summary>
        public virtual bool SetSlitValve(ModuleName module, bool isOpen, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Open and closed both report true here, so a check against either state passes in the
        /// base.
        /// </summary>
        public virtual bool CheckSlitValveOpen(ModuleName module)
        {
            return true;
        }

        /// <summary>
        /// This returns true for every module, the same answer CheckSlitValveOpen gives.
        /// </summary>
        public virtual bool CheckSlitValveClose(ModuleName module)
        {
            return true;
        }

        /// <summary>
        /// Unlike the Set methods, the Turn and Close actions report false.
        /// </summary>
        public virtual bool TurnSlitDoor(ModuleName mod, bool bOn)
        {
            return false;
        }

        /// <summary>
        /// The Turn valve methods return void, so a caller cannot learn from the call whether the
        /// valve moved.
        /// </summary>
        public virtual void TurnFastPumpValve(ModuleName mod, bool bOn)
        {
        }

        public virtual void TurnSoftPumpValve(ModuleName mod, bool bOn)
        {
        }

        public virtual void TurnFastVentValve(ModuleName mod, bool bOn)
        {
        }

        public virtual void TurnSoftVentValve(ModuleName mod, bool bOn)
        {
        }

        public virtual bool CloseAllSlitDoor()
        {
            return false;
        }

        /// <summary>
        /// The flag is discarded, so IsPressureControl stays false after either call.
        /// </summary>
        public virtual void PressureControl(bool iscontrol)
        {

        }

        public virtual void HomeVceSlitDoor()
        {
        }

        public virtual void CloseVentValve()
        {
        }

        /// <summary>
        /// The pump and vent closed checks return false, the opposite of the slit-valve checks, so
        /// a caller waiting for these valves to read closed never sees it in the base.
        /// </summary>
        public virtual bool CheckPumpValveClosed(ModuleName mod)
        {
            return false;
        }

        public virtual bool CheckVentValveClosed(ModuleName mod)
        {
            return false;
        }

        /// <summary>
        /// The flow value is discarded; nothing in this class records or sends it.
        /// </summary>
        public virtual void SetTMFlow(int flowValue)
        {
        }

        /// <summary>
        /// The module argument is ignored and zero is returned for every module, matching the zero
        /// pressure properties.
        /// </summary>
        public virtual double GetModulePressure(ModuleName mod)
        {
            return 0;
        }

        /// <summary>
        /// Vent and pump resources are never granted in the base, so anything waiting on them does
        /// not proceed.
        /// </summary>
        public virtual bool TryGetVent(ModuleName mod)
        {
            return false;
        }

        /// <summary>
        /// Release does nothing, so calling it after a failed TryGetVent is harmless here.
        /// </summary>
        public virtual void ReleaseVent(ModuleName mod)
        {
        }

        public virtual bool TryGetPump(ModuleName mod)
        {
            return false;
        }

        /// <summary>
        /// Like ReleaseVent, this does nothing, whatever the outcome of TryGetPump.
        /// </summary>
        public virtual void ReleasePump(ModuleName Module)
        {

        }

        /// <summary>
        /// Monitor has no periodic work here, so the published values only change if the overridden
        /// members change them.
        /// </summary>
        public virtual void Monitor()
        {
        }

        /// <summary>
        /// Nothing here unsubscribes the data keys, so they keep answering after Terminate.
        /// </summary>
        public virtual void Terminate()
        {
        }

        public virtual void Reset()
        {
        }
    }
}
