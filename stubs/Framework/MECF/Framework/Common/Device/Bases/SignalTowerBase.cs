// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.SignalTowerBase, a signal tower made of lights.
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// A subclass creates its lights in CreateLight; CustomSignalTower makes one of each
    /// LightType. Operation &lt;Module&gt;.&lt;Name&gt;.SetLight (light, state), e.g. ("RED", "ON");
    /// data &lt;Module&gt;.&lt;Name&gt;.&lt;light&gt; gives a light's commanded state.
    /// </summary>
    public abstract class SignalTowerBase : BaseDevice, IDevice
    {
        private readonly Dictionary<LightType, SignalLightBase> _lights = new Dictionary<LightType, SignalLightBase>();

        protected SignalTowerBase(string module, string name)
            : base(module, name, name, "")
        {
        }

        public abstract SignalLightBase CreateLight(LightType type);

        /// <summary>Creates the tower's lights, one per LightType.</summary>
        protected void CustomSignalTower()
        {
            lock (_lights)
            {
                foreach (LightType type in Enum.GetValues(typeof(LightType)))
                {
                    if (!_lights.ContainsKey(type))
                        _lights[type] = CreateLight(type);
                }
            }
        }

        public virtual bool Initialize()
        {
            OP.Subscribe($"{Module}.{Name}.SetLight", (cmd, args) =>
            {
                if (args == null || args.Length < 2
                    || !Enum.TryParse(args[0]?.ToString(), true, out LightType type)
                    || !Enum.TryParse(args[1]?.ToString(), true, out TowerLightStatus state))
                {
                    LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Module}.{Name}.SetLight needs a light ({string.Join("/", Enum.GetNames(typeof(LightType)))}) and a state (ON/OFF/BLINKING)");
                    return false;
                }
                return SetLight(type, state);
            });
            foreach (LightType type in Enum.GetValues(typeof(LightType)))
            {
                var t = type;
                DATA.Subscribe($"{Module}.{Name}.{t}", () => GetLight(t)?.StateSetPoint.ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            }
            return true;
        }

        public SignalLightBase GetLight(LightType type)
        {
            lock (_lights)
            {
                return _lights.TryGetValue(type, out var light) ? light : null;
            }
        }

        public bool SetLight(LightType type, TowerLightStatus state)
        {
            var light = GetLight(type);
            if (light == null)
            {
                LOG.Write(eEvent.ERR_SIGNAL_TOWER_UNDEFINE, Module, $"{Module}.{Name} has no {type} light");
                return false;
            }
            light.SetState(state);
            return true;
        }

        private List<SignalLightBase> Lights()
        {
            lock (_lights)
            {
                return new List<SignalLightBase>(_lights.Values);
            }
        }

        public virtual void Monitor()
        {
            foreach (var light in Lights())
                light.Monitor();
        }

        public virtual void Reset()
        {
            foreach (var light in Lights())
                light.Reset();
        }

        /// <summary>Switches every light off.</summary>
        public virtual void Terminate()
        {
            foreach (var light in Lights())
                light.SetState(TowerLightStatus.OFF);
        }
    }
}
