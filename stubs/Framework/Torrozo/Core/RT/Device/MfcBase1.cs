// Stand-in for the maker's framework: Torrozo.Core.RT.Device.MfcBase1, the base of a mass flow controller device.
using System.Collections.Generic;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// Flow setpoint and reading of an MFC, its ramping, and the results of a flow verification,
    /// published as "&lt;Module&gt;.&lt;Name&gt;.VerificationData".
    /// </summary>
    public abstract class MfcBase1 : BaseDevice, IDevice
    {
        private readonly List<AITMfcVerificationData> _verification = new List<AITMfcVerificationData>();

        /// <summary>Full-scale flow.</summary>
        public abstract double Scale { get; }
        public abstract double SetPoint { get; set; }
        public abstract double FeedBack { get; }
        public abstract bool IsOutOfTolerance { get; }
        public abstract bool PressureAlarm { get; }

        public virtual string DisplayName => Display;

        public virtual bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.VerificationData", () => VerificationData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public abstract void Monitor();
        public abstract void Reset();
        public abstract void Terminate();

        /// <summary>Ramps to the default setpoint in time ms.</summary>
        public abstract void Ramp(int time);
        public abstract void Ramp(double target, int time);
        public abstract void StopRamp();

        /// <summary>The verification points recorded since the last reset.</summary>
        public List<AITMfcVerificationData> VerificationData
        {
            get
            {
                lock (_verification)
                {
                    return new List<AITMfcVerificationData>(_verification);
                }
            }
        }

        public void ResetVerificationData()
        {
            lock (_verification)
            {
                _verification.Clear();
            }
        }

        /// <summary>Records one verification point (a later result for the same setpoint replaces it).</summary>
        public void SetVerificationResult(float setPoint, float actualFlow, bool isFinished, double elapsedSeconds, double deviation, bool deviationPass, int result)
        {
            lock (_verification)
            {
                _verification.RemoveAll(v => v.SetPoint == setPoint);
                _verification.Add(new AITMfcVerificationData
                {
                    SetPoint = setPoint,
                    ActualFlow = actualFlow,
                    IsFinished = isFinished,
                    ElapsedSeconds = elapsedSeconds,
                    Deviation = deviation,
                    DeviationPass = deviationPass,
                    Result = result,
                });
            }
        }
    }
}
