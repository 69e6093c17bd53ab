/*
 * Abstract base for one process-chamber device: it declares the readings, interlock states and
 * control operations that each concrete chamber must supply, and gives inert defaults for hardware
 * a chamber may not have. The constructor looks up the chamber's EPD client in the device registry
 * and reads the chamber type from system config. It then publishes a fixed set of readings to the
 * data center as lambdas, so each read calls the current override, and registers operator commands
 * that cast their arguments and forward to the abstract or virtual members. Transfer-chamber
 * pressure and vacuum flags are read live through RouteManager, and the EPD wrappers forward to
 * the client while swallowing any exception.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Venus_Core;
using Venus_RT.Modules;

namespace Venus_RT.Devices
{
    /// <summary>
    /// A virtual get-only auto-property that a subclass does not override is never assigned here,
    /// so it reports the type default: false, 0, or the first enum value. Abstract members have no
    /// such fallback and must be implemented.
    /// </summary>
    abstract class JetPMBase : BaseDevice, IDevice
    {
        /// <summary>
        /// Set once in the constructor and used as the prefix for config keys, the EPD device key
        /// and every operator command name. Data keys use Name from BaseDevice instead.
        /// </summary>
        public ModuleName Module;

        public abstract bool IsLidClosed { get; }
        public abstract bool IsSlitDoorClosed { get; }
        /// <summary>
        /// Reports false unless overridden. A chamber without a loadlock lid therefore reads as not
        /// closed, not as closed.
        /// </summary>
        public virtual bool IsLidLoadlockClosed { get; }
        public virtual bool IsLinerDoorClosed { get; }
        public virtual bool IsISOOpen { get; }
        public virtual bool IsPenVOpen { get; }
        public abstract bool IsPumpRunning { get; }
        public abstract bool IsTurboPumpRunning { get; }
        public virtual bool LiftPinIsDown { get; }
        public virtual bool LiftPinIsUp { get; }
        public abstract bool IsTurboPumpAtSpeed { get; }
        public abstract float TurboPumpSpeed { get; }
        public abstract bool HasPumpError { get; }
        public virtual bool SourceRFFanInterlock { get; }
        public virtual bool SourceRFMatchInterlock { get; }
        public virtual bool SlitDoorClosed { get; }
        public virtual bool LinerDoorClosed { get; }
        public abstract bool HasTurboPumpError { get; }
        public abstract bool IsCDA_OK { get; }
        public abstract bool IsFastPumpOpened { get; }
        public abstract bool IsSoftPumpOpened { get; }

        public abstract bool IsMfc1ValveOpened { get; }
        public abstract bool IsMfc2ValveOpened { get; }
        public abstract bool IsMfc3ValveOpened { get; }
        public abstract bool IsMfc4ValveOpened { get; }
        public abstract bool IsMfc5ValveOpened { get; }
        public abstract bool IsMfc6ValveOpened { get; }
        public abstract bool IsMfc7ValveOpened { get; }
        public abstract bool IsMfc8ValveOpened { get; }
        public abstract bool IsGuageValveOpened { get; }
        public abstract bool IsATM { get; }
        public abstract bool PVN22ValveIsOpen { get; }
        public abstract bool IsVAC { get; }
        public abstract bool IsWaterFlowOk { get; }
        public abstract bool IsWLK { get; }
        public abstract bool IsRFGInterlockOn { get; }
        public abstract bool TurboPumpInterlock { get; }

        public abstract double ProcessPressure { get; }
        public abstract double ChamberPressure { get; }
        public abstract double ForelinePressure { get; }
        public abstract double TargetPressure { get; }
        /// <summary>
        /// These analog readings report 0 on chambers that do not override them, and that 0 is what
        /// the data center receives.
        /// </summary>
        public virtual double CalculationPressure { get; }
        public virtual double PenningGuagePressure { get; }
        public virtual double ESCHePressure { get; }
        public virtual double ESCHeOutPressure { get; }
        public virtual int ESCOutputVoltage { get; }
        public virtual float MagnetIntensity { get; }
        public virtual double ESCPositiveOutputCurrent { get; }
        public virtual double ESCNegativeOutputCurrent { get; }
        public virtual bool IsHVOn { get; }
        public virtual int ChamberWaferSize { get; }
        public abstract float ReflectPower { get; }
        /// <summary>
        /// Two abstract members sit on this line, RFMatchC1 and RFMatchC2, and both must be
        /// implemented.
        /// </summary>
        public abstract float RFMatchC1 { get; }public abstract float RFMatchC2 { get; }
        public abstract double TotalGasSetpoint { get; }
        public abstract bool HasGasOutOfRange { get; }
        public virtual float CoolantInletTempFB { get; }
        public virtual float CoolantInletWallTempFB { get; }
        public virtual float CoolantOutletTempFB { get; }
        public virtual bool ChillerIsRunning { get; }
        public virtual bool IsLoadlockArmRetract { get; }
        public virtual bool IsLoadlockArmExtend { get; }
        public virtual bool LoadlockArmRetract { get; }
        public virtual bool LoadlockArmExtend { get; }
        public virtual bool IsAllowRobotTransfer { get; }
        public virtual float BiasReflectPower { get; }
        public virtual float ForwardPower { get; }
        public virtual float BiasForwardPower { get; }
        public virtual bool BackSideHeOutOfRange { get; }
        public virtual bool BackSideOutHeOutOfRange { get; }
        public virtual float BiasRFMatchC1 { get; }
        public virtual float BiasRFMatchC2 { get; }
        public virtual float RFBoxC1 { get; }

        /// <summary>
        /// Unlike the other optional flags, this one defaults to true, so a chamber with no
        /// scrubber signal reads as OK.
        /// </summary>
        public virtual bool ScrubberIsOK => true;
        public virtual MovementPosition LiftPinPosition { get; }
        public virtual float ChamberTemperature { get; }
        public virtual float HighTemperatureHeaterTemperature { get; }
        public virtual HighTemperatureHeaterPosition HighTemperatureHeaterPosition { get; }

        /// <summary>
        /// The door and lift checks have mixed defaults. Slit-door open is false and closed is
        /// true, both liner-door checks are true, and both lift checks are false.
        /// </summary>
        public virtual bool CheckSlitDoorOpen()
        {
            return false;
        }

        public virtual bool CheckSlitDoorClose()
        {
            return true;
        }

        public virtual bool CheckLinerDoorOpen()
        {
            return true;
        }

        public virtual bool CheckLinerDoorClose()
        {
            return true;
        }

        public virtual bool CheckLiftUp()
        {
            return false;
        }

        public virtual bool CheckLiftDown()
        {
            return false;
        }

        /// <summary>
        /// Twelve MFC feedbacks plus helium are optional and default to 0.0, while the valve-open
        /// flags above cover only eight MFCs and are abstract.
        /// </summary>
        public virtual double MFC1FeedBack { get; } 
        public virtual double MFC2FeedBack { get; }
        public virtual double MFC3FeedBack { get; }
        public virtual double MFC4FeedBack { get; }
        public virtual double MFC5FeedBack { get; }
        public virtual double MFC6FeedBack { get; }
        public virtual double MFC7FeedBack { get; }
        public virtual double MFC8FeedBack { get; }
        public virtual double MFC9FeedBack { get; }
        public virtual double MFC10FeedBack { get; } 
        public virtual double MFC11FeedBack { get; }
        public virtual double MFC12FeedBack { get; }
        public virtual double HeliumFeedBack { get; }

        public abstract bool PendulumValveIsOpen();
        /// <summary>
        /// A null delayTime lets the implementation choose its own timing. The meaning of a
        /// supplied value is left to the subclass.
        /// </summary>
        public abstract void CloseValves(int? delayTime = null);
        public abstract void TurnDryPump(bool on);
        public abstract void TurnTurboPump(bool on);

        public abstract void OpenValve(ValveType vlvType, bool on);
        public abstract bool SetWallTCTemperature(float value);


        /// <summary>
        /// Protected, so only the subclass itself runs the permanent interlock check. The public
        /// idle check below is callable from outside.
        /// </summary>
        protected abstract void CheckPermanentInterlock();
        public abstract void CheckIdleInterlock(int delaytime=0);
        public abstract void Home();
        public abstract bool FlowGas(int gasNum, double val);
        public abstract bool StopGas(int gasNum);
        public abstract bool FlowN2(double val);
        public abstract bool StopN2();
        public abstract void StopAllGases();

        public abstract bool TurnPendulumValve(bool on);
        public abstract bool SetPVPressure(float pressure);
        public abstract bool SetPVPostion(float position);
        public abstract float GetPVPosition();

        public abstract void SetGeneratorCommunicationMode(int mode);
        public abstract bool GeneratorPowerOn(bool on);
        public abstract bool GeneratorSetpower(float val);
        public abstract bool SetMatchPosition(float c1, float c2);
        public abstract bool CheckGeneratorAndHVInterlock(VenusDevice device);
        public abstract void PMInError();
        public virtual float PendulumPressure { get; }
        public virtual float PendulumPosition { get; }

        /// <summary>
        /// Each read goes through RouteManager.Instance.TM, so the route manager and its TM module
        /// must exist whenever these values are read. Nothing is cached.
        /// </summary>
        public double TMPressure => RouteManager.Instance.TM.TMPressure;
        public bool IsTMATM => RouteManager.Instance.TM.IsTMATM;
        public bool IsTMVAC => RouteManager.Instance.TM.IsTMVac;

        /// <summary>
        /// Resolved once in the constructor and may be null if the registry has no EPD device for
        /// this module.
        /// </summary>
        readonly JetEPDBase _epdClient;
        /// <summary>
        /// The null-conditional access makes the list null rather than throwing when no EPD client
        /// was resolved.
        /// </summary>
        public List<string> EPDCfgList => _epdClient?.CFGFileList;
        public bool EPDCaptured => _epdClient.Captured;
        public bool EPDConnected => _epdClient.IsEPDConnected;

        /// <summary>
        /// JetA is only the initial value, because the constructor replaces it with the configured
        /// value.
        /// </summary>
        public JetChamber ChamberType = JetChamber.JetA;
        /// <summary>
        /// All four base identifiers are the module's string form. Registration order matters only
        /// in that Module and _epdClient are assigned before any lambda that uses them can run.
        /// </summary>
        public JetPMBase(ModuleName module)
            : base(module.ToString(), module.ToString(), module.ToString(), module.ToString())
        {
            Module = module;
            // The key combines the module name and the EPD device name, for example "<module>.EPD"
            // if VenusDevice.EPD formats as its name.
            _epdClient = DEVICE.GetDevice<JetEPDBase>($"{Module}.{VenusDevice.EPD}");
            //設備啟動時讀取Chamber型號
            ChamberType = (JetChamber)SC.GetValue<int>($"{Module}.ChamberType");
            #region Subscribe
            // Pressures, turbo speed and pendulum position are flagged IgnoreSaveDB, while the
            // boolean states, CalculationPressure and the EPD list are flagged IgnoreArchive.
            DATA.Subscribe($"{Name}.ForelinePressure", () => ForelinePressure, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.CalculationPressure", () => CalculationPressure, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.ChamberPressure", () => ChamberPressure, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.ProcessPressure", () => ProcessPressure, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.IsATM", () => IsATM, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsVAC", () => IsVAC, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.LiftPinIsUp", () => LiftPinIsUp, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.LiftPinIsDown", () => LiftPinIsDown, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.PumpIsRunning", () => IsPumpRunning, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.TurboPumpIsRunning", () => IsTurboPumpRunning, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsSlitDoorClosed", () => IsSlitDoorClosed, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsLidClosed", () => IsLidClosed, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.TurboPumpRotationalSpeed", () => TurboPumpSpeed, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.IsWaterFlowOk", () => IsWaterFlowOk, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsWLK", () => IsWLK, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsCDA_OK", () => IsCDA_OK, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.SourceRFFanInterlock", () => SourceRFFanInterlock, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.SourceRFMatchInterlock", () => SourceRFMatchInterlock, SubscriptionAttribute.FLAG.IgnoreArchive);
            DATA.Subscribe($"{Name}.IsTurboPumpInterlock", () => TurboPumpInterlock, SubscriptionAttribute.FLAG.IgnoreArchive);
            // Publishes a method call, so GetPVPosition runs on every read of this key.
            DATA.Subscribe($"{Name}.GetPVPosition", () => GetPVPosition(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.IsTurboPumpAtSpeed", () => IsTurboPumpAtSpeed, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.EPDCfgList", () => EPDCfgList, SubscriptionAttribute.FLAG.IgnoreArchive);
            // args[0] must be a bool: true moves the pins Up and false moves them Down. The reason
            // string is dropped, and the command returns SetLiftPin's result, which is false on
            // chambers that keep the default.
            OP.Subscribe($"{Module}.SetLiftPin", (cmd, args) => { return (bool)args[0] ? SetLiftPin(MovementPosition.Up, out _) : SetLiftPin(MovementPosition.Down, out _); });
            // args[1] is the on flag and args[0] the float setpoint. Power is switched on before
            // the setpoint is written, and the off path writes no setpoint. The command returns
            // true whatever the generator calls return.
            OP.Subscribe($"{Module}.SetSRf", (cmd, args) => { if ((bool)args[1]) { GeneratorPowerOn(true); GeneratorSetpower((float)args[0]); } else GeneratorPowerOn(false); return true; });
            // Same shape as SetSRf, but it drives the bias generator, whose base methods return
            // false unless overridden.
            OP.Subscribe($"{Module}.SetBRf", (cmd, args) => { if ((bool)args[1]) { GeneratorBiasPowerOn(true); GeneratorBiasSetpower((float)args[0]); } else GeneratorBiasPowerOn(false); return true; });
            // Only args[0] reaches the magnet, as its setpoint.
            OP.Subscribe($"{Module}.SetMagnet", (cmd, args) => { var onoff = (bool)args[1]; MagnetSetpower((float)args[0]); return true; });            
            // The door result and reason are discarded, so the command reports true even when the
            // door move is refused.
            OP.Subscribe($"{Module}.SetSlitDoor", (cmd, args) => { SetSlitDoor((bool)args[0], out _); return true; });
            OP.Subscribe($"{Module}.SetLinerDoor", (cmd, args) => { SetLinerDoor((bool)args[0], out _); return true; });
            OP.Subscribe($"{Module}.SetESCHVIsOn", (cmd, args) => { OnOffSetESCHV((bool)args[0]); return true; });
            // args[0] must already be an int. A boxed long or a string throws an invalid-cast
            // exception.
            OP.Subscribe($"{Module}.SetESCHV", (cmd, args) => { SetESCClampVoltage((int)args[0]); return true; });

            // Convert.ToSingle accepts numeric types and numeric strings, unlike the direct casts
            // in the RF commands. A value such as "12.5" becomes 12.5f.
            OP.Subscribe($"{Module}.SetPVPostion", (cmd, args) => { SetPVPostion(Convert.ToSingle(args[0])); return true; });
            OP.Subscribe($"{Module}.SetPVPressure", (cmd, args) => { SetPVPressure(Convert.ToSingle(args[0])); return true; });

            // Only switching pumps off is exposed here. Turning them on goes through TurnDryPump
            // and TurnTurboPump directly.
            OP.Subscribe($"{Module}.ClosePump", (cmd, args) => { TurnDryPump(false); return true; });
            OP.Subscribe($"{Module}.CloseTurboPump", (cmd, args) => { TurnTurboPump(false); return true; });
            OP.Subscribe($"{Module}.ControlValve", (cmd, args) =>
            {
                // The valve name is parsed from args[0]'s string form. An unknown name is silently
                // skipped and still returns true, and a numeric string such as "3" parses to that
                // integer value.
                if (Enum.TryParse<ValveType>(args[0].ToString(), out ValveType vlvType))
                {
                    OpenValve(vlvType, (bool)args[1]);
                }
                return true;
            });
            OP.Subscribe($"{Module}.TurnPendulumValve", (cmd, args) => { TurnPendulumValve((bool)args[0]); return true; });

            //Chiller
            OP.Subscribe($"{Module}.HeatChiller", (cmd, args) =>
            {
                // Enum.Parse throws on an unknown chiller name, unlike ControlValve. args[1] and
                // args[2] must be boxed floats and widen to double for the call.
                var type = (ChillerType)Enum.Parse(typeof(ChillerType), args[0].ToString());
                HeatChiller(type, (float)args[1], (float)args[2]);
                return true;
            });
            OP.Subscribe($"{Module}.OnOffChiller", (cmd, args) =>
            {
                var type = (ChillerType)Enum.Parse(typeof(ChillerType), args[0].ToString());
                // Convert.ToBoolean accepts both bools and the strings "True" and "False".
                var onoff = Convert.ToBoolean(args[1]);
                OnOffChiller(type, onoff);
                return true;
            });
            OP.Subscribe($"{Module}.WallChiller", (cmd, args) =>
            {
                // If parsing fails, val stays 0, so a non-numeric argument sets the wall
                // temperature to 0.
                float.TryParse(args[0].ToString(), out float  val);
                SetWallTCTemperature(val);
                return true;
            });
            //Backside He
            OP.Subscribe($"{Module}.SetBacksideHeFlow", (cmd, args) =>
            {
                // An unparsable flow falls back to 0.0, and the base SetBacksideHeFlow does
                // nothing unless overridden.
                double.TryParse(args[0].ToString(), out double val);
                SetBacksideHeFlow(val);
                return true;
            });
            OP.Subscribe($"{Module}.SetBacksideHePressure", (cmd, args) =>
            {
                // An unparsable pressure falls back to 0, which is passed on as a 0 mTorr request.
                float.TryParse(args[0].ToString(), out float val);
                SetBacksideHePressure(val);
                return true;
            });
            //BacksideOut He
            OP.Subscribe($"{Module}.SetBacksideOutHeFlow", (cmd, args) =>
            {
                // Parsed and defaulted like the inner backside helium flow, then sent to the outer
                // zone.
                double.TryParse(args[0].ToString(), out double val);
                SetBacksideOutHeFlow(val);
                return true;
            });
            OP.Subscribe($"{Module}.SetBacksideOutHePressure", (cmd, args) =>
            {
                // Parsed and defaulted like the inner backside pressure, with 0 used on failure.
                float.TryParse(args[0].ToString(), out float val);
                SetBacksideOutHePressure(val);
                return true;
            });

            // Asks the EPD client for its config list and returns true at once. Nothing is sent
            // when no client exists.
            OP.Subscribe($"{this.Module}.EndPoint.SearchCfg", (cmd, args) =>
            {
                _epdClient?.QueryConfigList();
                return true;
            });
            #endregion
        }

        /// <summary>
        /// These lifecycle and check defaults do nothing: valves read as closed, initialization
        /// succeeds, and the ESC HV switch reports failure.
        /// </summary>
        public virtual bool CheckValve(ValveType vlvType) { return false; }
        public virtual void Monitor() { }
        public virtual bool Initialize() => true;
        public virtual void Terminate() { }
        public virtual void Reset() { }
        public virtual bool OnOffSetESCHV(bool on) => false;

        /// <summary>
        /// RF is allowed by default, so a chamber without an RF precondition never blocks source or
        /// bias power here.
        /// </summary>
        public virtual bool IsRFAble() => true;
        public virtual bool IsBiasRFAble() => true;


        public virtual void BuzzerBlinking(double time) { }

        public virtual void SwitchOnBuzzerAndRed() { }

        /// <summary>
        /// With no override, homing is always reported complete with an empty reason.
        /// </summary>
        public virtual bool HomeIsOK(out string reason)
        {
            reason = "";
            return true;
        }

        /// <summary>
        /// The default refuses the move and gives an empty reason. Callers see false and have
        /// nothing to log.
        /// </summary>
        public virtual bool SetLiftPin(MovementPosition dirt, out string reason)
        {
            reason = "";
            return false;
        }
        public virtual bool SetSlitDoor(bool open, out string reason)
        {
            reason = "";
            return false;
        }
        public virtual bool SetLinerDoor(bool open, out string reason)
        {
            reason = "";
            return false;
        }
        /// <summary>
        /// The optional motion, gas, RF, match and ESC commands below report false (not done)
        /// unless a chamber overrides them. The chiller methods are silent no-ops.
        /// </summary>
        public virtual bool RetractWafer() => false;
        public virtual bool ExtendWafer() => false;
        public virtual bool FullMFC(int gasNum) => false;
        public virtual bool PumpGas(int gasNum) => false;
        public virtual bool PurgeGas(int gasNum) => false;
        public virtual void HeatChiller(ChillerType chillerType, double value, double offset) { }
        public virtual void OnOffChiller(ChillerType chillerType, bool onoff) { }

        public virtual bool CheckChillerStatus() => false;
        /// <summary>
        /// SetSRf and SetBRf depend on these bias methods, which return false by default.
        /// </summary>
        public virtual bool GeneratorBiasPowerOn(bool on) => false;
        public virtual bool MagnetSetpower(float val) => false;
        public virtual bool SetFieldRatio(float val) => false;
        public virtual bool SetWaveform(int val) => false;
        public virtual bool GeneratorBiasSetpower(float val) => false;
        public virtual bool GeneratorBiasSetMatchMode(bool val) => false;
        public virtual bool SetBiasMatchPosition(float c1, float c2) => false;

        public virtual bool SetMatchWorkMode(MatchWorkMode matchWorkMode) => false;

        public virtual bool SetBiasMatchWorkMode(MatchWorkMode matchWorkMode) => false;
        public virtual bool SetMatchC1Position(float c1) => false;

        public virtual bool SetBiasPulseMode(bool on) => false;
        public virtual bool SetBiasPulseRateFreq(int nFreq) => false;
        public virtual bool SetRFBoxC1Position(float c1) => false;
        /// <summary>
        /// Takes a duty cycle as an integer percentage. The base ignores it and returns false.
        /// </summary>
        public virtual bool SetDiasPulseDutyCycle(int percentage) => false;
        public virtual bool SetESCClampVoltage(int nVoltage) => false;

        /// <summary>
        /// Each EPD wrapper uses a null-conditional call plus an empty catch, so a missing client
        /// or any client exception leaves the caller unaffected and unaware.
        /// </summary>
        public void EPDRecipeStart(string recipe)
        {
            try
            {
                _epdClient?.RecipeStart(recipe);
            }
            catch { }
        }
        public void EPDRecipeStop()
        {
            try
            {
                _epdClient?.RecipeStop();
            }
            catch { }
        }
        /// <summary>
        /// Forwards the config name and step index unchanged to the client.
        /// </summary>
        public void EPDStepStart(string cfgName, int step)
        {
            try
            {
                _epdClient?.StepStart(cfgName, step);
            }
            catch { }
        }

        public void EPDStepStop()
        {
            try
            {
                _epdClient?.StepStop();
            }
            catch { }
        }


        /// <summary>
        /// Backside helium setters do nothing or return false by default, and the four SetBackside
        /// commands in the constructor route here.
        /// </summary>
        public virtual void SetBacksideHeFlow(double flow) { }
        public virtual bool SetBacksideHePressure(float mTorr) => false;
        public virtual void SetBacksideOutHeFlow(double flow) { }
        public virtual bool SetBacksideOutHePressure(float mTorr) => false;

        /// <summary>
        /// Both helium pump switches report failure unless overridden.
        /// </summary>
        public virtual bool SetHeliumPump(bool On)
        {
            return false;
        }
        public virtual bool SetOutHeliumPump(bool On)
        {
            return false;
        }
        /// <summary>
        /// Threshold setters default to true, so a chamber without threshold support reports
        /// success.
        /// </summary>
        public virtual bool SetBacksideOutHeThreshold(float nMin, float nMax) => true;
        public virtual bool SetBacksideHeThreshold(float nMin, float nMax) => true;
        /// <summary>
        /// The high-temperature heater operations all return false unless a chamber has that
        /// heater.
        /// </summary>
        public virtual bool HighTemperatureHeaterGotoPosition(HighTemperatureHeaterPosition highTemperatureHeaterPosition) => false;
        public virtual bool SetHighTemperatureHeaterTemperature(int temperature) => false;
        public virtual bool SetHighTemperatureHeaterRatio(int ratio) => false;
        public virtual bool ResetHighTemperatureHeater() => false;
        public virtual bool StartControlPressure(int pressureSetpoint, int flowSetpoint) => false;
        /// <summary>
        /// Declared async void, so callers cannot await or observe it. The base only awaits a
        /// zero-length delay.
        /// </summary>
        public virtual async void AbortControlPressure() { await Task.Delay(0); }

        /// <summary>
        /// The pick and place preparation and completion steps come in action and IsOK pairs, and
        /// each one reports false until overridden.
        /// </summary>
        public virtual bool PreparePlace() => false;
        public virtual bool PreparePlaceIsOK() => false;
        public virtual bool PreparePick() => false;
        public virtual bool PreparePickIsOK() => false;
        public virtual bool EndPlace() => false;
        public virtual bool EndPlaceIsOK() => false;
        public virtual bool EndPick() => false;
        public virtual bool EndPickIsOK() => false;
        public virtual void RTCloseEvent() { }
        /// <summary>
        /// The RF interlock and leak-check mode default to true, so they pass on chambers that do
        /// not override them.
        /// </summary>
        public virtual bool RFInterlock(VenusDevice device) => true;
        public virtual bool SetLeakCheckMode(bool ison) => true;
    }
}
