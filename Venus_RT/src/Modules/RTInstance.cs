/*
 * Supplies the runtime application settings. The config type is read once from the application's
 * connection strings and selects the database and system names. The constructor builds the tray
 * icon and the tool loader.
 */
using System;
using System.Configuration;
using System.Windows.Media;
using MECF.Framework.RT.Core.Applications;
using Venus_Core;
using Venus_RT.Instances;

namespace Venus_RT.Modules
{
    class RtInstance : IRtInstance
    {
        /// <summary>
        /// Read from the connection string named ConfigType, whose text must be an integer; a
        /// missing entry or non-numeric text throws during type initialization.
        /// </summary>
        public static ConfigType ConfigType = (ConfigType)Convert.ToInt32(ConfigurationManager.ConnectionStrings["ConfigType"].ConnectionString);


        public static string DatabaseName = ConfigType == ConfigType.Kepler2300 ? "kepler2300db" : "venusdb";
        public const ushort ANALOG_TRANS_RANGE = 8000;


        /// <summary>
        /// Both the SE and DE config types map to the first name; every other config type gets the
        /// second.
        /// </summary>
        public string SystemName = ConfigType ==ConfigType.VenusSE || ConfigType == ConfigType.VenusDE ? "Venus" : "Kepler";
        string IRtInstance.SystemName => SystemName;
        public bool EnableNotifyIcon => true;
        public bool KeepRunningAfterUnknownException => false;

        private ImageSource _trayIcon;
        public ImageSource TrayIcon => _trayIcon;

        public bool DefaultShowBackendWindow => false;

        private IRtLoader _loader;
        public IRtLoader Loader => _loader;

        public RtInstance()
        {
            _trayIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Venus_RT;component/defaultrt.ico"));
            _loader = new ToolLoader();

        }

        public const string DeviceModelFileName = "DeviceModelVenus.xml";
        public const string DeviceModelFileName_MF = "DeviceModelVenus_MF.xml";
        public const string DeviceModelFileName_SE = "DeviceModelVenusSE_MF.xml";
        public const string DeviceModelFileName_DE = "DeviceModelVenusDE_MF.xml";
        string IRtInstance.DatabaseName=> DatabaseName;
    }
}
