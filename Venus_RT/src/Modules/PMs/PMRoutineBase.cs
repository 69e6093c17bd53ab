/*
 * Base class for chamber routines. It holds the chamber device and supplies precondition checks,
 * valve helpers and coolant helpers, which subclasses call from Start and from step actions. Each
 * check returns false after calling Stop with a message naming the failed condition, so a caller
 * can return Failed at once. The valve and coolant helpers send commands to the chamber and report
 * through Notify.
 */
using Torrozo.Core.RT.Routine;
using Venus_Core;
using System;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    internal class PMRoutineBase : ModuleRoutineBase
    {
        /// <summary>
        /// Set once in the constructor; every helper reads chamber state from it and sends valve
        /// and chiller commands to it.
        /// </summary>
        protected readonly JetPMBase _chamber;

        public PMRoutineBase(JetPMBase chamber)
            : base(chamber.Module)
        {
            _chamber = chamber;
        }

        public bool CheckLid()
        {
            if (!_chamber.IsLidClosed)
            {
                Stop("Chamber 盖子必须关");
                return false;
            }
            return true;
        }

        /// <summary>
        /// BCl3 and MiddleTemp2 chambers pass without reading the load lock lid state.
        /// </summary>
        public bool CheckLidLoadLock()
        {
            if (this._chamber.ChamberType == JetChamber.BCl3 || this._chamber.ChamberType == JetChamber.MiddleTemp2)
            {
                return true;
            }

            if (!_chamber.IsLidLoadlockClosed)
            {
                Stop("LoadLock 盖子必须关");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The liner door is checked only for MiddleTemp2, and only after the slit door has passed.
        /// </summary>
        protected bool CheckSlitDoor()
        {
            if (!_chamber.IsSlitDoorClosed)
            {
                Stop("传送门必须关");
                return false;
            }

            if (_chamber.ChamberType == JetChamber.MiddleTemp2 && !_chamber.IsLinerDoorClosed)
            {
                Stop("Liner door 必须关");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Running is tested before the error flag, so a pump that is stopped reports the first
        /// message even if it also has an error.
        /// </summary>
        protected bool CheckDryPump()
        {
            if (!_chamber.IsPumpRunning)
            {
                Stop("干泵没有启动");
                return false;
            }

            if (_chamber.HasPumpError)
            {
                Stop("干泵状态有错误");
                return false;
            }
            return true;
        }

        protected bool CheckTurboPump()
        {
            if (!_chamber.IsTurboPumpRunning)
            {
                Stop("分子泵没有启动");
                return false;
            }

            if (_chamber.HasTurboPumpError)
            {
                Stop("分子泵状态有错误");
                return false;
            }

            return true;
        }

        protected bool CheckCDA()
        {
            if (!_chamber.IsCDA_OK)
            {
                Stop("CDA 压力信号不正确");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inverse sense to the other checks: it fails when the chamber reports it is at
        /// atmosphere.
        /// </summary>
        public bool CheckATM()
        {
            if (_chamber.IsATM)
            {
                Stop("Chamber 是ATM状态");
                return false;
            }
            return true;
        }

        /// <summary>
        /// delayTime is passed unchanged to the chamber's CloseValves; it defaults to null.
        /// </summary>
        protected bool CloseAllValves(int? delayTime = null)
        {
            Notify("关闭所有的阀门");

            _chamber.CloseValves(delayTime);
            return true;
        }

        /// <summary>
        /// Same valve command as OpenValve, plus a notice naming the valve and whether it was
        /// opened or closed.
        /// </summary>
        protected bool TurnValve(ValveType vlv, bool bOpen)
        {
            _chamber.OpenValve(vlv, bOpen);
            Notify($"{(bOpen ? "打开" : "关闭")} {vlv} 阀");
            return true;
        }

        /// <summary>
        /// Only the fast and soft pump valves are checked against their open flags; any other valve
        /// returns true whatever bOpen is.
        /// </summary>
        protected bool CheckValve(ValveType vlv, bool bOpen)
        {
            if (vlv == ValveType.FastPumpVlv_1)
            {
                return _chamber.IsFastPumpOpened == bOpen;
            }
            else if (vlv == ValveType.SoftPumpVlv_1)
            {
                return _chamber.IsSoftPumpOpened == bOpen;
            }
            return true;
        }


        /// <summary>
        /// Only a bad chiller status fails. A coolant outlet above target just produces a notice,
        /// and the chiller is still set to target with the given offset.
        /// </summary>
        protected bool SetCoolantTemp(double target, double offset)
        {
            if (!_chamber.CheckChillerStatus())
            {
                Stop("Chiller status error");
                return false;
            }

            if (_chamber.CoolantOutletTempFB > target)
            {
                Notify($"水冷当前温度{_chamber.CoolantOutletTempFB} ℃, 大于目标 {target.ToString()} ℃");
            }

            _chamber.HeatChiller(ChillerType.Coolant, target, offset);
            Notify($"检查水冷温度值,当前温度{_chamber.CoolantOutletTempFB} ℃, 目标 {target.ToString()} ℃");
            return true;
        }

        /// <summary>
        /// Inclusive on both sides: a target of 20 with tolerance 1 accepts feedback from 19 to 21.
        /// </summary>
        protected bool CheckCoolantTemp(double target, double tolerance)
        {
            return (Math.Abs(_chamber.CoolantOutletTempFB - target) <= tolerance);
        }


    }
}
