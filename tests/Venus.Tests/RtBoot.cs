using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.SCCore;
using MECF.Framework.RT.Core.IoProviders;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Venus_RT.Instances;
using Venus_RT.Modules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Venus.Tests
{
    /// <summary>
    /// Brings the RT up once per test run as ToolLoader.Initialize does, from logging to
    /// DeviceManager, DeviceEntity and RouteManager, with the shipped configuration (App.config, Config/).
    /// </summary>
    public static class RtBoot
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static void Start()
        {
            lock (Gate)
            {
                if (_started)
                {
                    return;
                }
                LogDefineManager.Initialize(PathManager.GetCfgDir() + "LogDefine.json");
                Singleton<LogManager>.Instance.Initialize();
                Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml");
                Singleton<OperationManager>.Instance.Initialize();
                Singleton<DataManager>.Instance.Initialize();
                Singleton<SystemConfigManager>.Instance.Initialize(PathManager.GetCfgDir() + string.Format("System_{0}.sccfg", RtInstance.ConfigType), RtInstance.ConfigType);
                Singleton<IoProviderManager>.Instance.Initialize(PathManager.GetCfgDir() + string.Format("IoProviderConfig_{0}.xml", RtInstance.ConfigType), RtInstance.ConfigType);
                Singleton<IoManager>.Instance.Initialize(RtInstance.ConfigType);
                Singleton<DeviceManager>.Instance.Initialize();
                Singleton<DeviceEntity>.Instance.Initialize();
                Singleton<RouteManager>.Instance.Initialize();
                _started = true;
            }
        }
    }
}
