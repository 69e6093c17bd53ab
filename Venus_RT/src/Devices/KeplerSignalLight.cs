/*
 * Drives the tower lights and buzzer on Kepler tools through the EFEM. KeplerSignalTower creates
 * one KeplerSignalLight for each requested type and keeps them in a list. Each light turns the
 * base on, off and blink calls into a status. It sends an EFEM background Light command only when
 * that status differs from the last recorded one, or after its data was reset. Lights created
 * before Initialize captures the EFEM device get null as their controller.
 */
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Device.Bases;
using System.Collections.Generic;
using Venus_RT.Devices.EFEM;
using Venus_RT.Modules;

using System;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Torrozo.Core.RT.Device;
using Torrozo.Core.Util;
using TowerLightType = MECF.Framework.Common.Device.Bases.LightType;

namespace Venus_RT.Devices
{

    internal class KeplerSignalLight : SignalLightBase
    {
        public TowerLightType Type { get; set; }

        public EfemBase EfemController { get; set; }
        /// <summary>
        /// While true, the next SetLight sends even if the status equals _preState. It is set by
        /// the constructor and by ResetData, and cleared once a send is recorded.
        /// </summary>
        private bool _isInit;
        F_TRIG _trigError = new F_TRIG();
        private TowerLightStatus _preState = TowerLightStatus.UNKNOWN;
        public KeplerSignalLight(string module, string name, EfemBase _efem) : base(module, name)
        {
            _isInit = true;
            this.EfemController = _efem;
        }

        protected override void SetOn()
        {
            SetLight(TowerLightStatus.ON);
        }

        protected override void SetOff()
        {
            SetLight(TowerLightStatus.OFF);
        }

        protected override void SetBlinking(bool token)
        {
            SetLight(TowerLightStatus.BLINKING);
        }

        /// <summary>
        /// BUZZER2 and any unlisted type map to BUZZER1. Any status other than BLINKING or ON
        /// becomes OFF. The command is queued only on Kepler or Mini_Kepler configurations and only
        /// when the route has an EFEM, yet the method returns true in every case.
        /// </summary>
        private bool SetSignalLight(TowerLightType type, TowerLightStatus setpoint)
        {
            var targetLight = LightType.RED;
            switch (type)
            {
                case TowerLightType.RED:
                    targetLight = LightType.RED;
                    break;
                case TowerLightType.YELLOW:
                    targetLight = LightType.YELLOW;
                    break;
                case TowerLightType.GREEN:
                    targetLight = LightType.GREEN;
                    break;
                case TowerLightType.WHITE:
                    targetLight = LightType.WHITE;
                    break;
                case TowerLightType.BLUE:
                    targetLight = LightType.BLUE;
                    break;
                case TowerLightType.BUZZER1:
                case TowerLightType.BUZZER2:
                    targetLight = LightType.BUZZER1;
                    break;
                default:
                    targetLight = LightType.BUZZER1;
                    break;
            }

            var targetStatus = LightStatus.BLINK;
            switch (setpoint)
            {
                case TowerLightStatus.BLINKING:
                    targetStatus = LightStatus.BLINK;
                    break;
                case TowerLightStatus.ON:
                    targetStatus = LightStatus.ON;
                    break;
                case TowerLightStatus.OFF:
                default:
                    targetStatus = LightStatus.OFF;
                    break;
            }

            if (RtInstance.ConfigType == ConfigType.Kepler || RtInstance.ConfigType == ConfigType.Mini_Kepler)
            {
                Singleton<RouteManager>.Instance.EFEM?.SendEfemBackroundCommand(new object[] { EfemEntity.MSG.Light, targetLight, targetStatus });
            }

            return true;
        }

        private void SetLight(TowerLightStatus setpoint)
        {
            try
            {
                // Suppresses repeats: two SetOn calls in a row send once, unless ResetData ran
                // between them.
                if (setpoint != _preState || _isInit)
                {
                    _trigError.CLK = SetSignalLight(Type, setpoint);

                    // The status is recorded only when the trigger's M flag is set after the send
                    // result is clocked in. Otherwise _preState keeps its old value and the next
                    // call sends again.
                    if (_trigError.M)
                    {
                        _isInit = false;
                        _preState = setpoint;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, and _preState stays unchanged, so the same
                // status is tried again on the next call.
                LOG.WriteExeption(ex);
            }
        }

        /// <summary>
        /// Lets the next call resend the current status, even if it equals the recorded one.
        /// </summary>
        public void ResetData()
        {
            this._isInit = true;
        }

        public override void Reset()
        {
            // The error trigger is cleared before the base reset runs.
            this._trigError.RST = true;
            base.Reset();
        }
    }

    /// <summary>
    /// Signal Tower Device TCPIP Impl
    /// </summary>
    public class KeplerSignalTower : SignalTowerBase
    {
        EfemBase _efem;
        List<KeplerSignalLight> _lights = new List<KeplerSignalLight>();

        /// <summary>
        /// The base gets an empty module and name; the identity fields are set here instead, with
        /// Display equal to the name and DeviceID left empty.
        /// </summary>
        public KeplerSignalTower(string module, string name)
            : base("", "")
        {
            this.Module = module;
            this.Name = name;
            this.Display = name;
            this.DeviceID = "";
        }

        public override bool Initialize()
        {
            base.Initialize();
            // The EFEM device is taken only once, and only if the route manager has an EFEM at
            // that moment.
            if (_efem == null && Singleton<RouteManager>.Instance.EFEM != null)
            {
                _efem = Singleton<RouteManager>.Instance.EFEM.EfemDevice;
            }
            CustomSignalTower();
            return true;
        }

        public void ResetData()
        {
            foreach (var light in _lights)
            {
                light.ResetData();
            }
        }

        /// <summary>
        /// Each light is named SignalLight followed by its type, under the System module. It is
        /// kept in _lights so that ResetData reaches it.
        /// </summary>
        public override SignalLightBase CreateLight(TowerLightType type)
        {
            var light = new KeplerSignalLight(ModuleName.System.ToString(), string.Format("SignalLight{0}", type), _efem);
            light.Type = type;
            _lights.Add(light);
            return light;
        }
    }
}
