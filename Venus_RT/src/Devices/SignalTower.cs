/*
 * Holds the on/off state of each signal tower light and the buzzer, and publishes them as one data
 * item that is rebuilt on every read. All entries start OFF, and the only way to change them
 * afterwards is ChangeLightStatus.
 */
using Venus_RT.Devices;
using Venus_Core;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;

namespace Venus_RT.Devices
{
    internal sealed class SignalTower
    {
        /// <summary>
        /// The capacity of 5 is only an initial size; the constructor adds six entries.
        /// </summary>
        private readonly Dictionary<LightType, LightStatus> _lights = new Dictionary<LightType, LightStatus>(5);

        public SignalTower()
        {
            _lights.Add(LightType.RED, LightStatus.OFF);
            _lights.Add(LightType.YELLOW, LightStatus.OFF);
            _lights.Add(LightType.BLUE, LightStatus.OFF);
            _lights.Add(LightType.GREEN, LightStatus.OFF);
            _lights.Add(LightType.WHITE, LightStatus.OFF);
            _lights.Add(LightType.BUZZER1, LightStatus.OFF);

            // The lambda reads the dictionary each time it is requested, so later status changes
            // appear without subscribing again.
            DATA.Subscribe($"{ModuleName.SignalTower}.SignalTower",
                 () => new AITSignalTowerData
                 {
                     IsGreenLightOn = _lights[LightType.GREEN] == LightStatus.ON,
                     IsRedLightOn = _lights[LightType.RED] == LightStatus.ON,
                     IsYellowLightOn = _lights[LightType.YELLOW] == LightStatus.ON,
                     IsWhiteLightOn = _lights[LightType.WHITE] == LightStatus.ON,
                     IsBlueLightOn = _lights[LightType.BLUE] == LightStatus.ON,
                     IsBuzzerOn = _lights[LightType.BUZZER1] == LightStatus.ON,
                 });

        }

        public void ChangeLightStatus(LightType light, LightStatus st)
        {
            // An unlisted light is logged, but the assignment below still runs and adds it as a
            // new entry; the published data reads only the six original keys, so that entry never
            // shows.
            if (!_lights.ContainsKey(light))
            { 
                LOG.Write(eEvent.ERR_DEVICE, ModuleName.SignalTower, $"NO {light} configured");
            }

            _lights[light] = st;
        }
    }
}
