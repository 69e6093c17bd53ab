/*
 * Starts the runtime's singleton services in a fixed order and stops them at exit. Initialize
 * brings up logging and service hosting, configuration, database, events and data first. It then
 * loads the ConfigType-specific system configuration, recipes, IO providers, IO, wafers, accounts,
 * devices, data collection, backends, routing and SECS/GEM. Finally it forwards fired events to
 * SECS/GEM and publishes a few system values. Terminate stops a subset of these services, devices
 * first and database last.
 */
using System;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using Torrozo.Core.WCF;
using MECF.Framework.RT.Core.Applications;
using MECF.Framework.RT.Core.Backend;
using MECF.Framework.RT.Core.IoProviders;
using Venus_Core;
using Venus_RT.Backends;
using Venus_RT.Modules;
using Venus_RT.Modules.PMs;
using MECF.Framework.Common.Account;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.RecipeCenter;
using MECF.Framework.Common.SCCore;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Common.Util;
using Torrozo.Core.RT.ConfigCenter;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using System.Diagnostics;
using System.IO;

using System.Configuration;
using SecsGem.Core.Application;

namespace Venus_RT.Instances
{
    class ToolLoader : IRtLoader
    {
        public void Initialize()
        {
            // Initialize Logger
            LogDefineManager.Initialize(PathManager.GetCfgDir() + "LogDefine.json");
            Singleton<LogManager>.Instance.Initialize();
            Singleton<WcfServiceManager>.Instance.Initialize(typeof(RecipeService), typeof(QueryDataService));

            Singleton<ConfigManager>.Instance.Initialize();

            //init databae
            Singleton<DatabaseManager>.Instance.Initialize(ConfigurationManager.ConnectionStrings["PostgreSQL"].ConnectionString, RtInstance.DatabaseName, PathManager.GetCfgDir() + "DBModel.sql");
            Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml");

            Singleton<OperationManager>.Instance.Initialize();
            Singleton<Torrozo.Core.RT.DataCenter.DataManager>.Instance.Initialize();

            // TenLETM reports pressure in Pa and other configurations in Torr; the value is
            // captured by the later subscription and published as an int.
            PressureType type = PressureType.Torr;
            if (RtInstance.ConfigType == ConfigType.TenLETM)
            {
                type = PressureType.Pa;
            }

            // The file name embeds the configuration type, e.g. "System_TenLETM.sccfg" for
            // TenLETM.
            Singleton<MECF.Framework.Common.SCCore.SystemConfigManager>.Instance.Initialize(PathManager.GetCfgDir() + string.Format("System_{0}.sccfg", RtInstance.ConfigType), RtInstance.ConfigType);
            Singleton<RecipeFileManager>.Instance.Initialize(new VenusRecipeFileContext(), new VenusSequenceFileContext());

            // TenLETM reads the unsuffixed IoProviderConfig.xml; every other type reads
            // "IoProviderConfig_{ConfigType}.xml".
            if (RtInstance.ConfigType == ConfigType.TenLETM)
            {
                Singleton<IoProviderManager>.Instance.Initialize(PathManager.GetCfgDir() + "IoProviderConfig.xml", RtInstance.ConfigType);
            }
            else
            {
                Singleton<IoProviderManager>.Instance.Initialize(PathManager.GetCfgDir() + string.Format("IoProviderConfig_{0}.xml", RtInstance.ConfigType), RtInstance.ConfigType);
            }

            Singleton<IoManager>.Instance.Initialize(RtInstance.ConfigType);
            Singleton<WaferManager>.Instance.Initialize();
            Singleton<AccountExManager>.Instance.Initialize(true);

            Singleton<DeviceManager>.Instance.Initialize();

            Singleton<DeviceEntity>.Instance.Initialize();
            Singleton<DataCollectionManager>.Instance.Initialize(RtInstance.DatabaseName);

            Singleton<RtSystemManager>.Instance.AddCustomBackend("SC", new MECF.Framework.RT.Core.Backend.BackendSCConfigView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("FSM", new FSMView());

            // RouteManager is initialised before it is assigned as the SECS/GEM equipment-command
            // handler, so host commands reach a router that is already set up.
            Singleton<RouteManager>.Instance.Initialize();
            // init secs gem 
            Singleton<SecGemApplication>.Instance.Initialize(PathManager.GetCfgDir() + "EquipmentVariables.xml");
            Singleton<SecGemApplication>.Instance.EquipmentCommand = Singleton<RouteManager>.Instance;

            // Every event fired after this point is passed to InstanceOnOnEvent.
            Singleton<EventManager>.Instance.FireEvent += InstanceOnOnEvent;

            var version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(PathManager.GetAppDir(), "Venus_RT.exe")).ProductVersion;

            // These lambdas are evaluated each time the value is read, not once here.
            DATA.Subscribe("GetRTPath", () => AppDomain.CurrentDomain.BaseDirectory);
            DATA.Subscribe("System.PressureUnitType", () => (int)type, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.ConfigType", () => (int)RtInstance.ConfigType, SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        /// <summary>
        /// Alarm-level events, and those whose level equals the value cast from 3, go to
        /// NotifyAlarm; all others go to NotifyEvent. The five listed sources keep the bare event
        /// name, while any other source is prefixed, e.g. source "S" with event "E" gives "S_E".
        /// </summary>
        private void InstanceOnOnEvent(EventItem obj)
        {
            if (obj.Level == EventLevel.Alarm || obj.Level == (EventLevel)3)
            {
                string eventEnum;
                if (obj.Source == "EFEM" || obj.Source == "System" || obj.Source == "TM" || obj.Source == "TMRobot" || obj.Source == "EFEMRobot")
                {
                    eventEnum = obj.EventEnum;
                }
                else
                {
                    eventEnum = $"{obj.Source}_{obj.EventEnum}";
                }

                Singleton<SecGemApplication>.Instance.NotifyAlarm(eventEnum, obj.DVID, obj.ObjDVID);
            }
            else
            {
                Singleton<SecGemApplication>.Instance.NotifyEvent(obj.EventEnum, obj.DVID, obj.ObjDVID);
            }
        }

      

       

        /// <summary>
        /// RTExitPMEvent runs before device teardown, and devices stop before IO providers. Logging
        /// and the database stop last, so the earlier Terminate calls run while both are still
        /// active.
        /// </summary>
        public void Terminate()
        {
            Singleton<DeviceManager>.Instance.RTExitPMEvent();
            Singleton<DeviceEntity>.Instance.Terminate();
            Singleton<DeviceManager>.Instance.Terminate();
            Singleton<IoProviderManager>.Instance.Terminate();
            Singleton<SystemConfigManager>.Instance.Terminate();
            Singleton<DataCollectionManager>.Instance.Terminate();
            Singleton<WcfServiceManager>.Instance.Terminate();
            Singleton<EventManager>.Instance.Terminate();
            Singleton<LogManager>.Instance.Terminate();
            Singleton<DatabaseManager>.Instance.Terminate();
        }
    }
}
