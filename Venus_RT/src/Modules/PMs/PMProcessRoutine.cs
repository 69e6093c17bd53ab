/*
 * Runs a requested recipe on one process chamber as a step sequence driven by a Runner. Start
 * checks the wafer, RF interlock, slit door and pumps, loads the recipe, and sets need-flags that
 * choose which recipes run. With running mode 1, a Process recipe also pulls in the Chuck and
 * Dechuck recipes named in its header. Start then binds every step to ProcessHelper methods,
 * checks chiller setpoints and starts the Runner. Monitor is then polled: it prepares pressure,
 * then runs Chuck, Process, Dechuck and Clean in that order, with CheckRecipeDone advancing steps
 * and cycle loops. RecipeDone, ProcessDone and Abort record results, update wafer status and put
 * the chamber hardware back to rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Log = Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    /// <summary>
    /// All run state lives in fields that Start resets, so each run needs a Start before Monitor is
    /// polled.
    /// </summary>
    class PMProcessRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Pump-down routine passed in by the owner; it is driven only on the non-Venus path,
        /// through PreparePressure and IsPressureReady.
        /// </summary>
        private readonly PumpDownRoutine _pumpDownRoutine;
        /// <summary>
        /// Binds recipe steps and units to chamber actions. It also carries loop fields (isLoop,
        /// loopsteps, currentStepIndex) that this class keeps in step with its own loop state.
        /// </summary>
        private readonly ProcessHelper _processHelper;

        public string CurrentRunningRecipe { get; set; }
        /// <summary>
        /// Sum of the step Time values of the recipe loaded in Start, added onto the current value
        /// and zeroed in RecipeDone; for example, steps of 10, 20 and 30 add 60.
        /// </summary>
        public int CurrentRecipePreCalculateRunningTime { get; set; }

        public string ProcessRecipeName { get; set;}

        public string ChuckRecipeName { get; set; }
        public string DechuckRecipeName { get; set; }

        public string CleanRecipeName { get; set; }

        /// <summary>
        /// Recipe now executing, set by startRecipe and read by CheckRecipeDone, RecipeDone,
        /// ProcessDone and the StepNo subscription; it stays null until the first recipe starts,
        /// which Abort checks.
        /// </summary>
        public Recipe _currentRecipe;
        /// <summary>
        /// Zero-based index into _currentRecipe.Steps; log messages and results add 1 to show a
        /// 1-based step number.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Loop state for CycleStart/CycleEnd steps: _loopStartStep is the index to jump back to,
        /// and _loopCounter is the number of repeats left (CycleNumber 3 gives 2).
        /// </summary>
        private bool _bLoopMode;
        private int _loopStartStep;
        private int _loopCounter;
        
        /// <summary>
        /// Read from config {Module}.RecipeRunningMode in Start; only the value 1 makes a Process
        /// recipe load its header-linked Chuck and Dechuck recipes.
        /// </summary>
        private int _recipeRunningMode;

        /// <summary>
        /// Snapshot of the current recipe and step, rewritten on every CheckRecipeDone poll; the
        /// loop counters are set in StartNewStep.
        /// </summary>
        public RecipeResult currentRecipeResult;

        /// <summary>
        /// Set from outside to end the running step at once; CheckRecipeDone clears it once it acts
        /// on it.
        /// </summary>
        public bool isMaualEndStep = false;

        private RecipeFACallback _faCallback;

        public RecipeHead ProcessRecipeHead { get; set; }
        public DateTime RecipeStartTime { get; private set; }
        public DateTime RecipeEndTime { get; private set; }
        public string WaferId { get; set; }
        public string SlotID { get; set; }
        public string LotID { get; set; }
        public string RecipeId { get; set; }
        

        private JetChamber _jetChamber;//jet的腔体类型
        private RecipeType _recipeType;
        private double BaseTemperature
        {
            get
            {
                if (ProcessRecipeHead != null && !string.IsNullOrEmpty(ProcessRecipeHead.Temperature))
                {
                    var tmp = Convert.ToDouble(ProcessRecipeHead.Temperature);
                    if (tmp > 0 && tmp < 600) return tmp;
                }
                return 0;
            }
        }

        /// <summary>
        /// Header BasePressure is used when strictly between 0 and 750000; otherwise, including "0"
        /// or an empty value, it falls back to config {Module}.Pump.PumpBasePressure read as an
        /// int.
        /// </summary>
        private double BasePressure
        {
            get
            {
                if (ProcessRecipeHead != null && !string.IsNullOrEmpty(ProcessRecipeHead.BasePressure))
                {
                    var tmp = Convert.ToDouble(ProcessRecipeHead.BasePressure);
                    if (tmp > 0 && tmp < 750000) return tmp;
                }
                return SC.GetValue<int>(string.Format("{0}.Pump.PumpBasePressure", Module));//真空泵设定值、实际值
            }
        }
        public double EstimatedTotalLeftTime { get; private set; }

        /// <summary>
        /// Measures time from the start of each recipe; RecipeDone uses it to derive RecipeEndTime.
        /// </summary>
        private Stopwatch Recipetime = new Stopwatch();
        private Recipe ProcessRecipe=null;
        private Recipe ChuckRecipe=null;
        private Recipe DechuckRecipe=null;
        private Recipe CleanRecipe=null;
        /// <summary>
        /// False only for a Clean recipe. It decides whether Start requires the chamber to hold a
        /// wafer or to be empty, and it keeps its previous value when Start gets fewer than two
        /// arguments.
        /// </summary>
        private bool _withWafer = true;
        /// <summary>
        /// Recipes whose steps Start must bind, cleared at each Start; for a Process recipe in mode
        /// 1 the order is Chuck, Process, Dechuck.
        /// </summary>
        List<Recipe> Recipelist = new List<Recipe>();
        /// <summary>
        /// Restarted at each step start; it feeds the step duration in results and failure
        /// messages.
        /// </summary>
        private Stopwatch _stepTime = new Stopwatch();

        //EAP Spec
        private bool needprocess = false;
        /// <summary>
        /// These flags and needprocess are the RunIf conditions in Monitor, so a recipe whose flag
        /// stays false is skipped; Start clears all four first.
        /// </summary>
        private bool needdechuck=false;
        private bool needchuck=false;
        private bool needclean=false;

        /// <summary>
        /// True for VLPM and VVPM chambers; it selects the Monitor branch that pulses the PVHe2
        /// valve and waits for pressure instead of running a pump-down.
        /// </summary>
        private bool IsVenus;
        //EAP 新增参数
        private string Eap_StartRecipeTime = "Null";
        /// <summary>
        /// Published through DATA; the end time is "" while a recipe runs and is stamped in
        /// RecipeDone.
        /// </summary>
        private string Eap_EndRecipeTime = "Null";

        /// <summary>
        /// Running total of RF-on time, sampled once per Monitor call on the non-Venus path;
        /// RecipeDone turns it into whole seconds in Eap_RecipeRFOnTime and resets it.
        /// </summary>
        private Stopwatch Eap_RFStopWatch = new Stopwatch();
        private int Eap_RecipeRFOnTime;
        
        /// <summary>
        /// Runner step identifiers; the order that matters is the chain in Monitor, not the enum
        /// order.
        /// </summary>
        enum ProcessStep
        {
            PreparePVHe2,
            ClosePVHe2,
            WaitPressure,
            PreparePressure,
            PrepareTemperature,
            RunChuckRecipe,
            RunProcessRecipe,
            RunDechuckRecipe,
            RunCleanRecipe,
            End
        }

        /// <summary>
        /// The chamber type comes from the integer config {Module}.ChamberType cast to JetChamber,
        /// so it must match an enum value for the Venus check to hold.
        /// </summary>
        public PMProcessRoutine(JetPMBase chamber, PumpDownRoutine pdRoutine)
            : base(chamber)
        {
            Name = "Process";
            _pumpDownRoutine = pdRoutine;
            _processHelper = new ProcessHelper(chamber);
            _faCallback = new RecipeFACallback();
            _jetChamber = (JetChamber)SC.GetValue<int>(string.Format("{0}.ChamberType", chamber.Module));

            if (_jetChamber == JetChamber.VLPM || _jetChamber == JetChamber.VVPM)
            {
                IsVenus = true;
            }
            else
            {
                IsVenus = false;
            }
            // These lambdas read the fields each time they are polled. StepNo gives null until a
            // recipe has started and then follows _currentStep.
            DATA.Subscribe(string.Format("{0}.RecipeStartTime", chamber.Module), () => { return this.Eap_StartRecipeTime; });
            DATA.Subscribe(string.Format("{0}.RecipeEndTime", chamber.Module), () => { return this.Eap_EndRecipeTime; });
            DATA.Subscribe(string.Format("{0}.StepTime", chamber.Module), () => { return _processHelper.EAP_StepTime; });
            DATA.Subscribe(string.Format("{0}.RecipeRfOntime", chamber.Module), () => { return Eap_RecipeRFOnTime; });
            DATA.Subscribe(string.Format("{0}.StepNo", chamber.Module), () => { return _currentRecipe?.Steps[_currentStep].StepNo; });
        }

        /// <summary>
        /// Returns false on the first step whose step functions cannot be loaded, or on the first
        /// unit without a method, in which case it also stops with the unit's type name; later
        /// steps are not bound after a failure.
        /// </summary>
        private bool AssignFuns(Recipe recipe)
        {
            foreach (var step in recipe.Steps)
            {
                if (!_processHelper.LoadStepFuns(step))
                {
                    return false;
                }

                foreach (var unitBase in step.LstUnit)
                {
                    if (!_processHelper.LoadMethods(unitBase))
                    {
                        Stop(string.Format("Cannot find the process routine for unit:{0}", unitBase.GetType()));
                        return false;
                    }
                }
            }

            return true;
        }
        

        /// <summary>
        /// objs[0] is the recipe name, objs[2] the RecipeType name and optional objs[3] the lot ID.
        /// Each failed check returns Failed before the Runner starts; success returns
        /// Runner.Start's state.
        /// </summary>
        public RState Start(params object[] objs)
        {
            needprocess = false;
            needchuck = false;
            needclean = false;
            needdechuck = false;
            Recipelist.Clear();
            string recipeName = (string)objs[0];
            if (objs.Length >= 2)
            {
                // Enum.Parse throws ArgumentException when the text is not a RecipeType name.
                _recipeType = (RecipeType)Enum.Parse(typeof(RecipeType), objs[2].ToString());
                if (_recipeType == RecipeType.Clean) 
                {
                    _withWafer = false;
                }
                else
                {
                    _withWafer = true;
                }
            }
            if (objs.Length >= 4)
                LotID = objs[3].ToString();
            else LotID = "";

            // A wafer run needs a wafer present and a Clean run needs the chamber empty; each
            // mismatch stops the run and posts an alarm.
            if (_withWafer && Singleton<WaferManager>.Instance.CheckNoWafer(Module))
            {
                Stop(
                    $"can not run process, no wafer at {Module}");
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), Log.eEvent.WAFER_NOT_EXISTED, $"can not run process, no wafer at {Module}");
                return RState.Failed;
            }

            if (!_withWafer && Singleton<WaferManager>.Instance.CheckHasWafer(Module))
            {
                Stop(
                    $"can not run clean recipe{recipeName}, a wafer at {Module}");
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), Log.eEvent.HOST_REQUEST_FLOW_FALSE, $"can not run clean recipe, a wafer at {Module}");
                return RState.Failed;
            }

            if ( !_chamber.IsRFGInterlockOn)
            {
                Stop(
                 $"射频电源 Interlock条件不满足");
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), Log.eEvent.RF_PARAMETER_WARNING, $"射频电源 Interlock条件不满足");
                return RState.Failed;
            }

            // The checks are evaluated in order and stop at the first failure, so the pumps are
            // not checked when the slit door fails.
            if (!CheckSlitDoor()||!CheckDryPump()||!CheckTurboPump()) { return RState.Failed; }

            currentRecipeResult = new RecipeResult();
            currentRecipeResult.RecipeName = recipeName;
            // The type text from objs[2] picks which recipe type the file manager loads the name
            // from.
            var recipe = Recipe.Load(Singleton<RecipeFileManager>.Instance.LoadRecipe(_chamber.Name, recipeName,false,objs[2].ToString()));
            if (recipe == null)
            {
                Stop("Load Recipe:" + recipeName + " failed");
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), "Load Recipe:" + recipeName + " failed");
                return RState.Failed;
            }
            for (int i = 0; i < recipe.Steps.Count; i++)
            {
                CurrentRecipePreCalculateRunningTime += recipe.Steps[i].Time;
            }
            // The header name must equal the requested name and the header chamber type must equal
            // this chamber's type; either mismatch fails without an alarm post.
            if (recipeName != recipe.Header.Name)
            {
                Stop("Recipe内部名" + recipe.Header.Name + "与外部名" + recipeName + "不一致,请确认Recipe来源");
                return RState.Failed;
            }
            if(_jetChamber!= recipe.Header.ChamberType)
            {
                Stop(string.Format("不可以在{0}腔体跑{1}类型的Recipe,请确认Recipe来源", _jetChamber, recipe.Header.ChamberType));
                return RState.Failed;
            }
            currentRecipeResult.RecipeStepCount = recipe.Steps.Count;

            _recipeRunningMode = SC.GetValue<int>(string.Format("{0}.RecipeRunningMode", Module));
            _processHelper.m_RecipeHead = recipe.Header;
            // For a Chuck, Dechuck or Clean recipe only that one recipe runs. A header-linked
            // Chuck or Dechuck recipe that is empty or fails to load is skipped, leaving its flag
            // false.
            switch (recipe.Header.Type)
            {
                case RecipeType.Process:
                    if (_recipeRunningMode == 1)
                    {
                        if (recipe.Header.ChuckRecipe != null && !string.IsNullOrEmpty(recipe.Header.ChuckRecipe))
                        {
                            var path = Singleton<RecipeFileManager>.Instance.LoadRecipe(_chamber.Name,
                                recipe.Header.ChuckRecipe, false, RecipeType.Chuck.ToString());
                            ChuckRecipe = Recipe.Load(path);
                            if (ChuckRecipe != null)
                            {
                                ChuckRecipeName = recipe.Header.ChuckRecipe;
                                needchuck = true;
                                Recipelist.Add(ChuckRecipe);
                            }
                        }
                    }

                    needprocess = true;
                    ProcessRecipeHead = recipe.Header;
                    ProcessRecipe = recipe;
                    ProcessRecipeName = recipeName;
                    Recipelist.Add(recipe);
                    if (_recipeRunningMode == 1)
                    {
                        if (recipe.Header.DechuckRecipe != null && !string.IsNullOrEmpty(recipe.Header.DechuckRecipe))
                        {
                            var path = Singleton<RecipeFileManager>.Instance.LoadRecipe(_chamber.Name,
                                recipe.Header.DechuckRecipe, false, RecipeType.Dechuck.ToString());
                            DechuckRecipe = Recipe.Load(path);
                            if (DechuckRecipe != null)
                            {
                                DechuckRecipeName = recipe.Header.DechuckRecipe;
                                needdechuck = true;
                                Recipelist.Add(DechuckRecipe);
                            }
                        }
                    }
               
                    break;
                case RecipeType.Chuck:
                    ChuckRecipeName = recipeName;
                    ChuckRecipe = recipe;
                    Recipelist.Add(ChuckRecipe);
                    needchuck = true;
                    break;
                case RecipeType.Dechuck:
                    DechuckRecipeName = recipeName;   
                    DechuckRecipe = recipe;
                    Recipelist.Add(DechuckRecipe);
                    needdechuck = true;
                    break;
                case RecipeType.Clean:
                    CleanRecipe = recipe;
                    CleanRecipeName = recipeName;
                    Recipelist.Add(CleanRecipe);
                    needclean=true;
                    break;
            }

            // Every listed recipe is bound before anything runs, so a binding failure aborts the
            // whole sequence up front.
            foreach (var r in Recipelist)
            {
                if (!AssignFuns(r))
                {
                    Stop("Associate process alogrithm with recipe:" + r.Header.Name + " failed");
                    Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), "Associate process alogrithm with recipe:" + r.Header.Name + " failed");
                    return RState.Failed;
                }
            }

            // Loop state is cleared here because a failed or aborted earlier run can leave it set.
            _bLoopMode = false;
            _loopStartStep = 0;
            _loopCounter = 0;

            _processHelper.isLoop = false;
            _processHelper.loopsteps = 0;
            _processHelper.currentStepIndex = 0;
            #region 温度报警
            // Only a Process recipe is checked: the header Temperature must exactly equal config
            // Chiller.LastTemp. The wall value is compared with the polled WallHeater setpoint on
            // VLPM and with WallChiller.LastTemp on VVPM. A mismatch logs and fails; a match
            // enables the tolerance alarm, which ProcessDone disables again.
            if (needprocess)
            {
                switch (_jetChamber)
                {
                    case JetChamber.VLPM:
                        if (Convert.ToDouble(ProcessRecipe.Header.Temperature) != SC.GetValue<double>($"{_chamber.Module}.Chiller.LastTemp"))
                        {
                            LOG.Write(Log.eEvent.INFORM_FCS_TEMP_UPDATE, _chamber.Module, $"Chiller Temp setpoint not {ProcessRecipe.Header.Temperature}");
                            return RState.Failed;
                        }
                        SC.SetItemValue($"{_chamber.Module}.Chiller.EnableToleranceAlarm", true);
                        if (Convert.ToDouble(ProcessRecipe.Header.WallTemperature) != ((AITHeaterData)DATA.Poll($"{_chamber.Module}.WallHeater.DeviceData")).SetPoint)
                        {
                            LOG.Write(Log.eEvent.INFORM_FCS_TEMP_UPDATE, _chamber.Module, $"WallChiller Temp setpoint not {ProcessRecipe.Header.WallTemperature}");
                            return RState.Failed;
                        }
                        SC.SetItemValue($"{_chamber.Module}.WallChiller.EnableToleranceAlarm", true);
                        break;
                    case JetChamber.VVPM:
                        if (Convert.ToDouble(ProcessRecipe.Header.Temperature) != SC.GetValue<double>($"{_chamber.Module}.Chiller.LastTemp"))
                        {
                            LOG.Write(Log.eEvent.INFORM_FCS_TEMP_UPDATE, _chamber.Module, $"Chiller Temp setpoint not {ProcessRecipe.Header.Temperature}");
                            return RState.Failed;
                        }
                        SC.SetItemValue($"{_chamber.Module}.Chiller.EnableToleranceAlarm", true);
                        if (Convert.ToDouble(ProcessRecipe.Header.WallTemperature) != SC.GetValue<double>($"{_chamber.Module}.WallChiller.LastTemp"))
                        {
                            LOG.Write(Log.eEvent.INFORM_FCS_TEMP_UPDATE, _chamber.Module, $"WallChiller Temp setpoint not {ProcessRecipe.Header.WallTemperature}");
                            return RState.Failed;
                        }
                        SC.SetItemValue($"{_chamber.Module}.WallChiller.EnableToleranceAlarm", true);
                        break;
                }
            }
            #endregion
            // The FA callback and StartProcess wafer status happen only after every check has
            // passed.
            _faCallback.RecipeStart(_chamber.Module.ToString(), recipeName);

            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.StartProcess);

            //wafer 直接这里记录数据
            Eap_StartRecipeTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
            Eap_EndRecipeTime = "";
            return Runner.Start(Module, Name);
        }

        /// <summary>
        /// Polled repeatedly; the Runner chain is evaluated on each call and its Status is
        /// returned. RunIf steps whose need-flag is false are skipped, so a Process-only run goes
        /// straight from pressure to RunProcessRecipe.
        /// </summary>
        public RState Monitor()
        {
            if (IsVenus)
            {
                Runner
                .Run(ProcessStep.PreparePVHe2, PrepareHe2, _delay_5s)
                .Run(ProcessStep.ClosePVHe2, CloseHe2, _delay_1s)
                .Wait(ProcessStep.WaitPressure, CheckBasePressure, delayMs: _delay_30s)
                .RunIf(ProcessStep.RunChuckRecipe, needchuck, StartChuckRecipe, CheckRecipeDone, waittimeout: 18000000)
                .RunIf(ProcessStep.RunProcessRecipe, needprocess, StartProcessRecipe, CheckRecipeDone, waittimeout: 18000000)
                .RunIf(ProcessStep.RunDechuckRecipe, needdechuck, StartDechuckRecipe, CheckRecipeDone, waittimeout: 18000000)
                .RunIf(ProcessStep.RunCleanRecipe, needclean, StartCleanRecipe, CheckRecipeDone, waittimeout: 18000000)
                .End(ProcessStep.End, ProcessDone, _delay_1s);
            }
            else
            {
                // Start on a running Stopwatch keeps it running and Stop keeps its total, so RF-on
                // time adds up over every on period until RecipeDone resets it.
                var RfOn = (DATA.Poll($"{_chamber.Module}.Rf.DeviceData") as AITRfData).IsRfOn;
                if (RfOn)
                {
                    Eap_RFStopWatch.Start();
                }
                else Eap_RFStopWatch.Stop(); //read from PLC


                Runner.Run(ProcessStep.PreparePressure, PreparePressure, IsPressureReady, waittimeout: 600000)
                .Run(ProcessStep.PrepareTemperature, PrepareTemp, IsTempReady, waittimeout: 600000)
                .RunIf(ProcessStep.RunChuckRecipe, needchuck, StartChuckRecipe, CheckRecipeDone, waittimeout: 1800000000)
                .RunIf(ProcessStep.RunProcessRecipe, needprocess, StartProcessRecipe, CheckRecipeDone, waittimeout: 1800000000)
                .RunIf(ProcessStep.RunDechuckRecipe, needdechuck, StartDechuckRecipe, CheckRecipeDone, waittimeout: 1800000000)
                .RunIf(ProcessStep.RunCleanRecipe, needclean, StartCleanRecipe, CheckRecipeDone, waittimeout: 1800000000)
                .End(ProcessStep.End, ProcessDone, _delay_1s);

            }
            return Runner.Status;
        }
        /// <summary>
        /// Passes at once when no process recipe is needed; otherwise it compares the chamber
        /// pressure with the header BasePressure directly, without the range check of the
        /// BasePressure property.
        /// </summary>
        private bool CheckBasePressure()
        {
            if (!needprocess)
            {
                return true;
            }
            return _chamber.ProcessPressure <= Convert.ToDouble(ProcessRecipe.Header.BasePressure);
        }
        /// <summary>
        /// The PVHe2 valve is opened by PrepareHe2 and closed here after a short delay, before the
        /// pressure wait.
        /// </summary>
        private bool CloseHe2()
        {
            _chamber.OpenValve(ValveType.PVHe2, false);
            return true;
        }

        private bool PrepareHe2()
        {
            
            _chamber.OpenValve(ValveType.PVHe2, true);
            return true;
        }
        
        /// <summary>
        /// The step succeeds only when the pump-down reports Running; its target is the
        /// BasePressure property, so it falls back to config when the header value is out of range.
        /// </summary>
        private bool PreparePressure()
        {
            return _pumpDownRoutine.Start(BasePressure) == RState.Running;
        }

        /// <summary>
        /// Returns true on failure or timeout as well, so the wait ends, but Runner.Stop has
        /// already marked the run as failed with an alarm.
        /// </summary>
        private bool IsPressureReady()
        {
            var state = _pumpDownRoutine.Monitor();

            if (state == RState.End)
                return true;

            if (state == RState.Failed || state == RState.Timeout)
            {
                Runner.Stop(string.Format("Pump down to {0} failed.", BasePressure));
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), string.Format("Pump down to {0} failed.", BasePressure));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both temperature hooks return true, so PrepareTemperature passes at once.
        /// </summary>
        private bool PrepareTemp()
        {
            return true;
        }

        private bool IsTempReady()
        {
            return true;
        }
        
        /// <summary>
        /// Records the step start under RecipeId, restarts the step timer and starts the step; a
        /// non-Running result stops the Runner. The log and FA callback run before that check, so
        /// they fire even for a step that fails to start.
        /// </summary>
        public RState StartNewStep()
        {
            ProcessDataRecorder.StepStart(RecipeId,_currentRecipe.Steps[_currentStep].StepNo,string.Format("{0}:{1}:{2}", Module, _currentRecipe.Header.Name, _currentRecipe.Steps[_currentStep].Description), _currentRecipe.Steps[_currentStep].Time);

            _stepTime.Restart();

            //2023-08-18 增加CycleStart标志，通过Routine程序块执行
            var result = _currentRecipe.Steps[_currentStep].Start();
            LOG.Write(Log.eEvent.INFORM_FCS_RUNNING_SUB_RECIPE_CHANGED, Module, $"Recipe:{CurrentRunningRecipe} Step{_currentStep + 1} Start");
            _faCallback.RecipeStepStart(Module.ToString(), CurrentRunningRecipe, _currentStep);
            if (result != RState.Running)
            {
                Runner.Stop(string.Format("Start Step {0} failed.", _currentStep + 1));
                return result;
            }
            // On the first entry into a CycleStart step the loop is armed. CycleNumber 3 gives
            // _loopCounter 2, RecipeAllCounters 3 and RecipeCurrentCounter 1; CycleNumber 1 gives
            // counter 0. Later jumps back find _bLoopMode set and only bump the helper's
            // currentStepIndex.
            if (_currentRecipe.Steps[_currentStep].CycleStart)
            {
                if (!_bLoopMode) {
                    _bLoopMode = true;
                    _loopStartStep = _currentStep;
                    _loopCounter = _currentRecipe.Steps[_currentStep].CycleNumber - 1;
                    currentRecipeResult.RecipeAllCounters= _currentRecipe.Steps[_currentStep].CycleNumber;
                    currentRecipeResult.RecipeCurrentCounter = _loopCounter == 0?0:1;
                    _processHelper.isLoop = true;
                    _processHelper.loopsteps = _currentRecipe.Steps[_currentStep].CycleNumber;
                }
                else
                {
                    _processHelper.currentStepIndex ++; 
                }
            }
            return RState.Running;
        }
        /// <summary>
        /// Sets the recipe as current from step 0 and gives it a new GUID, which ties every step
        /// record and the final process record of this run together; a null recipe returns false.
        /// </summary>
        private  bool startRecipe(Recipe _recipe)
        {
            _currentRecipe = _recipe;
            if (_currentRecipe != null)
            {
                _currentStep = 0;
                CurrentRunningRecipe = _currentRecipe.Header.Name;
                RecipeId = Guid.NewGuid().ToString();//2023-08-02 发送Fdc Recipe 结束数据，生成Recipe GUID
                RecipeStartTime = DateTime.Now;
                Recipetime.Restart();
                Notify("Recipe:" + CurrentRunningRecipe + " start");

                _chamber.EPDRecipeStart(CurrentRunningRecipe);//2023-08-19 发送EPD数据

                return StartNewStep() == RState.Running;
            }
            return false;
        }
        private bool StartProcessRecipe()
        {
            return startRecipe(ProcessRecipe);
        }
        private bool StartChuckRecipe()
        {
            return startRecipe(ChuckRecipe);
        }
        private bool StartDechuckRecipe()
        {
            return startRecipe(DechuckRecipe);
        }
        private bool StartCleanRecipe()
        {
            return startRecipe(CleanRecipe);
        }
        /// <summary>
        /// Returns false while the step is still running. Returns true when the step failed or the
        /// last step ended. When it moves on to another step, it returns true only if that step
        /// fails to start, in which case StartNewStep has already stopped the Runner.
        /// </summary>
        private bool CheckRecipeDone()
        {

            var step = _currentRecipe.Steps[_currentStep];
            currentRecipeResult.RecipeStepCount = _currentRecipe.Steps.Count;
            currentRecipeResult.RecipeName = _currentRecipe.Header.Name;
            currentRecipeResult.RecipeType = _currentRecipe.Header.Type.ToString();
            currentRecipeResult.RecipeStepNumber = _currentStep + 1;
            currentRecipeResult.RecipeStepType = step.Type.ToString();
            currentRecipeResult.RecipeStepDescription = string.IsNullOrEmpty(step.Description) ? "" :step.Description;
            switch (step.Type)
            {
                case StepType.Time:
                    currentRecipeResult.RecipeStepSetTime = step.Time;
                    break;
                case StepType.WaferLamp:
                    // The EPD step time is in milliseconds and is shown here in whole seconds.
                    currentRecipeResult.RecipeStepSetTime = (int)_processHelper.lastEPDStepTime.Value/1000;

                    break;
                default:
                    currentRecipeResult.RecipeStepSetTime =null;
                    break;
            }

            currentRecipeResult.RecipeType = _currentRecipe.Header.Type.ToString();
            // The cast applies to ElapsedMilliseconds before the division, and integer division
            // truncates, so 2500 ms gives 2.
            currentRecipeResult.RecipeStepDuringTime = (int)_stepTime.ElapsedMilliseconds / 1000;
            var result = step.Run();

            // On failure the result is recorded and the wafer marked aborted before the Runner is
            // stopped and the FA failure is sent.
            if (result == RState.Failed)
            {
                RecipeDone("Fail");
                UpdateWaferStatus(false);
                Runner.Stop(string.Format("Recipe:{0}, Step:{1} Failed in {2}s", CurrentRunningRecipe, _currentStep + 1, _stepTime.ElapsedMilliseconds / 1000));
                Torrozo.Core.RT.Event.EV.PostAlarmLog(Module.ToString(), string.Format("Recipe:{0}, Step:{1} Failed", CurrentRunningRecipe, _currentStep + 1));
                _faCallback.RecipeFailed(Module.ToString(), CurrentRunningRecipe);
                return true;
            }

            // isMaualEndStep forces the step to end even while it is still running. It is
            // cleared once the step has ended.
            if (result == RState.End || isMaualEndStep)
            {
                // Only a step that is not the last is ended here; the last step's End is called in
                // ProcessDone.
                if(_currentRecipe.Steps.Count>_currentStep + 1)
                _currentRecipe.Steps[_currentStep].End();//2023-09-02修改，当步骤执行完成后，专门一步执行停止步骤
                // At a CycleEnd step with repeats left, control jumps back to _loopStartStep. With
                // CycleNumber 3 it jumps back twice and on the third pass clears the loop and goes
                // on to the next step.
                if (_currentRecipe.Steps[_currentStep].CycleEnd)
                {
                    
                    if (_loopCounter > 0)
                    {
                        isMaualEndStep = false;
                        _loopCounter--;
                        currentRecipeResult.RecipeCurrentCounter+=1;
                        _currentStep = _loopStartStep;
                        // Returns true only when the restarted loop step fails to start.
                        return StartNewStep() != RState.Running;
                    }
                    else
                    {
                        _bLoopMode = false;
                        _loopStartStep = 0;

                        _processHelper.isLoop = false;
                        _processHelper.loopsteps = 0;
                        _processHelper.currentStepIndex = 0;
                    }
                }
                // After _currentStep++ the log and callback use the new index, which equals the
                // finished step's 1-based number. A last step ended by hand ends the recipe.
                isMaualEndStep = false;
                // Advance and start the next step; otherwise the recipe is complete.
                if (_currentStep < _currentRecipe.Steps.Count - 1)
                {
                    result = RState.End;
                _currentStep++;
                    LOG.Write(Log.eEvent.INFORM_FCS_RUNNING_SUB_RECIPE_CHANGED, Module, $"Recipe:{CurrentRunningRecipe} Step{_currentStep} End");
                    _faCallback.RecipeStepEnd(Module.ToString(), CurrentRunningRecipe, _currentStep);
                    
                    return StartNewStep() != RState.Running;
                }
                // The last step finished: the wafer status is updated, EPD is stopped and the
                // result is recorded; ProcessDone runs later as the Runner's End step.
                LOG.Write(Log.eEvent.INFORM_FCS_RUNNING_SUB_RECIPE_CHANGED, Module, $"Recipe:{CurrentRunningRecipe} Step{_currentStep+1} End");
                Notify("Recipe:" + CurrentRunningRecipe + " finished");
                UpdateWaferStatus();
                _chamber.EPDRecipeStop();//2023-08-19 发送EPD数据
                RecipeDone("Success");
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called with "Success", "Fail" or "Abort". Wafer ID, slot and lot are taken from the
        /// chamber's wafer when one is present; otherwise the previous values stay.
        /// </summary>
        public void RecipeDone(string result)
        {
         
            Eap_EndRecipeTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
            // Whole seconds, truncated: 95400 ms gives 95.
            Eap_RecipeRFOnTime = Convert.ToInt32(Eap_RFStopWatch.ElapsedMilliseconds / 1000);
            Eap_RFStopWatch.Reset();

            //update process result
            Recipetime.Stop();
            string LPCarrierID = "";
            var wafer = Singleton<WaferManager>.Instance.GetWafer(Module.ToString().Converter());
            if (!wafer.IsEmpty)
            {
                WaferId = string.IsNullOrEmpty(wafer.EAPWaferID) ? wafer.InnerId.ToString() : wafer.EAPWaferID;
                SlotID = wafer.OriginSlot.ToString();
                LotID = wafer.ProcessJob == null || string.IsNullOrEmpty(wafer.ProcessJob.LotName) ? "" : wafer.ProcessJob.LotName;

                // The carrier ID is looked up only in IO configuration, from the load port of the
                // process job's first slot wafer.
                if(RtInstance.ConfigType == ConfigType.IO)
                {
                    if (wafer.ProcessJob != null)
                    {
                        var lPName = wafer.ProcessJob.SlotWafers[0].Item1.ToString();
                        LPCarrierID = Singleton<RouteManager>.Instance.EFEM.LPCarrierId(lPName.Converter());
                    }
                }
            }
            
            // The end time is derived from the start time plus the stopwatch instead of reading
            // the clock again.
            RecipeEndTime = RecipeStartTime + Recipetime.Elapsed;

            switch (_currentRecipe.Header.Type)
            {
                case RecipeType.Clean:
                    // Clean runs are recorded without wafer, lot, slot or carrier fields.
                    ProcessDataRecorder.RecordPrecess(RecipeId, RecipeStartTime, RecipeEndTime, _currentRecipe.Header.Name, result, "", _chamber.Name, "", "", _currentRecipe.Header.Type.ToString(),"" , "","");
                    break;
                case RecipeType.Chuck:
                case RecipeType.Dechuck:
                case RecipeType.Process:
                    ProcessDataRecorder.RecordPrecess(RecipeId, RecipeStartTime, RecipeEndTime, _currentRecipe.Header.Name, result, WaferId, _chamber.Name, LotID, SlotID, _currentRecipe.Header.Type.ToString(), LPCarrierID, wafer.LotType, $"LP{wafer.OriginStation}");
                    break;
            }
            // Clearing these marks that no recipe is running.
            CurrentRecipePreCalculateRunningTime = 0;
            CurrentRunningRecipe = null;
        }

        /// <summary>
        /// Ends the last step, reports completion and saves the recipe, then sets the wafer to Idle
        /// and then FinishedProcess. It turns the generators off, opens turbo pumping, purge and
        /// gauge, sets the valve position to 1000, and on VLPM/VVPM disables the tolerance alarms
        /// Start enabled and switches ESC HV off if it is on.
        /// </summary>
        private bool ProcessDone()
        {
            _currentRecipe.Steps[_currentStep].End();

            _faCallback.RecipeComplete(Module.ToString(), _currentRecipe.Header.Name);
            Singleton<RecipeFileManager>.Instance.SaveRecipe(Module.ToString(), _currentRecipe.Header.Type.ToString(), _currentRecipe.Header.Name, RecipeUnity.RecipeToString(_currentRecipe),false,false);
            _stepTime.Stop();

            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Idle);
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.FinishedProcess);
            CloseAllValves();
            _chamber.GeneratorSetpower(0);
            _chamber.GeneratorBiasSetpower(0);
            _chamber.GeneratorBiasPowerOn(false);
            _chamber.GeneratorPowerOn(false);

            _chamber.OpenValve(ValveType.TurboPumpPumping, true);
            _chamber.OpenValve(ValveType.TurboPumpPurge, true);
            _chamber.OpenValve(ValveType.Guage, true);
            _chamber.SetPVPostion(1000);

            switch (_chamber.ChamberType)
            {
                case JetChamber.VLPM:
                    SC.SetItemValue($"{_chamber.Module}.Chiller.EnableToleranceAlarm", false);
                    if (_chamber.IsHVOn)
                    {
                        _chamber.OnOffSetESCHV(false);
                    }
                    break;
                case JetChamber.VVPM:
                    SC.SetItemValue($"{_chamber.Module}.Chiller.EnableToleranceAlarm", false);
                    SC.SetItemValue($"{_chamber.Module}.WallChiller.EnableToleranceAlarm", false);
                    if (_chamber.IsHVOn)
                    {
                        _chamber.OnOffSetESCHV(false);
                    }
                    break;
            }


            return true;
        }

        /// <summary>
        /// bDone false marks the wafer aborted. The switch below runs for both outcomes: a Chuck
        /// recipe leaves the wafer InChuck, and a Dechuck recipe sets FinishedProcess and
        /// OutOfChuck.
        /// </summary>
        private void UpdateWaferStatus(bool bDone=true)
        {
            if(!bDone)
            {
                Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.AbortedProcess);
                if (_currentRecipe.Header.Type == RecipeType.Chuck)
                {
                    Singleton<WaferManager>.Instance.UpdateWaferChuckStatus(Module, 0, EnumWaferChuckStatus.InChuck);
                }
            }
            switch (_currentRecipe.Header.Type)
            {
                case RecipeType.Chuck:
                    {
                        Singleton<WaferManager>.Instance.UpdateWaferChuckStatus(Module, 0, EnumWaferChuckStatus.InChuck);
                        break;
                    }
                case RecipeType.Dechuck:
                    {
                        Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.FinishedProcess);
                        Singleton<WaferManager>.Instance.UpdateWaferChuckStatus(Module, 0, EnumWaferChuckStatus.OutOfChuck);
                        break;
                    }
                default:
                    break;
            }
        }
        /// <summary>
        /// async void: the method returns to the caller at the await, so on VLPM/VVPM the ESC HV is
        /// switched off about 2 s after the magnet power and backside He thresholds are zeroed.
        /// RecipeDone runs only if a recipe has started.
        /// </summary>
        public async void Abort()
        {
            if (_currentRecipe != null)
            {
                RecipeDone("Abort");
            }
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.AbortedProcess);
            _chamber.GeneratorBiasPowerOn(false);
            _chamber.GeneratorPowerOn(false);
            CloseAllValves();
            _chamber.OpenValve(ValveType.TurboPumpPumping, true);
            _chamber.OpenValve(ValveType.TurboPumpPurge, true);
            if(_chamber.ChamberType == JetChamber.VLPM || _chamber.ChamberType == JetChamber.VVPM)
            {
                _chamber.SetBacksideHeThreshold(0, 0);
                _chamber.SetBacksideOutHeThreshold(0, 0);
                _chamber.MagnetSetpower(0);
                await Task.Delay(2000);
                _chamber.OnOffSetESCHV(false);
            }
        }
    }
}
