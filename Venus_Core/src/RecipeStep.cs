using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Venus_Core
{
    /// <summary>
    /// One recipe step and its units. The step hooks, like the unit hooks, are excluded from JSON
    /// and must be attached again after loading.
    /// </summary>
    public class RecipeStep
    {
        [JsonIgnore]
        public Func<RecipeStep, RState> starter;
        [JsonIgnore]
        public Func<RecipeStep, RState> checker;
        [JsonIgnore]
        public Func<RecipeStep, RState> ender;

        private readonly Stopwatch _stepTimer = new Stopwatch();

        public int StepNo { get; set; }
        public StepType Type { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Step time in seconds.
        /// </summary>
        public int Time { get; set; }

        /// <summary>
        /// EPD configuration name handed to the endpoint detector when the step starts.
        /// </summary>
        public string EPDConfig { get; set; }
        /// <summary>
        /// Endpoint limits in seconds; null means no limit.
        /// </summary>
        public int? MinEndPointTime { get; set; }
        public int? MaxEndPointTime { get; set; }
        /// <summary>
        /// Over-etch time as a percentage of the last EPD step's duration.
        /// </summary>
        public int? OverEtchPercent { get; set; }

        /// <summary>
        /// A loop runs from the CycleStart step to the CycleEnd step, CycleNumber times in all.
        /// </summary>
        public bool CycleStart { get; set; }
        public bool CycleEnd { get; set; }
        public int CycleNumber { get; set; }

        /// <summary>
        /// Untyped JSON objects right after deserializing; Recipe.Load replaces them with typed
        /// ProcessUnitBase units. Declared dynamic so that an element passes as ProcessUnitBase.
        /// </summary>
        public ObservableCollection<dynamic> LstUnit { get; set; } = new ObservableCollection<dynamic>();

        public void StartStepTimer()
        {
            _stepTimer.Restart();
        }

        /// <summary>
        /// Milliseconds since StartStepTimer, 0 before it was called.
        /// </summary>
        public long ElapsedTime()
        {
            return _stepTimer.ElapsedMilliseconds;
        }

        /// <summary>
        /// Share of the step time elapsed, from 0 to 1. A step without a positive time is at 1.
        /// </summary>
        public float RampFactor()
        {
            if (Time <= 0)
            {
                return 1f;
            }
            return Math.Min(1f, ElapsedTime() / (Time * 1000f));
        }

        /// <summary>
        /// Runs the starter, then starts every unit. Returns Running, or Failed at the first hook
        /// or unit that does not report Running.
        /// </summary>
        public RState Start()
        {
            if (starter != null && starter(this) != RState.Running)
            {
                return RState.Failed;
            }
            foreach (object unit in LstUnit)
            {
                if (((ProcessUnitBase)unit).Start(this) != RState.Running)
                {
                    return RState.Failed;
                }
            }
            return RState.Running;
        }

        /// <summary>
        /// Checks every unit, then the step checker. A failing unit or checker gives Failed; a
        /// checker reporting the step finished gives End; otherwise the step is Running. Without
        /// a checker the step never finishes by itself.
        /// </summary>
        public RState Run()
        {
            foreach (object unit in LstUnit)
            {
                if (IsFailure(((ProcessUnitBase)unit).Run(this)))
                {
                    return RState.Failed;
                }
            }
            if (checker == null)
            {
                return RState.Running;
            }
            var result = checker(this);
            if (IsFailure(result))
            {
                return RState.Failed;
            }
            if (result == RState.End || result == RState.Done)
            {
                return RState.End;
            }
            return RState.Running;
        }

        /// <summary>
        /// Ends every unit, then runs the ender.
        /// </summary>
        public void End()
        {
            foreach (object unit in LstUnit)
            {
                ((ProcessUnitBase)unit).End(this);
            }
            if (ender != null)
            {
                ender(this);
            }
        }

        private static bool IsFailure(RState state)
        {
            return state == RState.Failed || state == RState.Timeout || state == RState.Error;
        }
    }
}
