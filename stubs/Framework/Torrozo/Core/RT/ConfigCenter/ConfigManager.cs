// Stand-in for the maker's framework: Torrozo.Core.RT.ConfigCenter.ConfigManager, checks the configuration folder before the settings are read from it.
using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.ConfigCenter
{
    public class ConfigManager
    {
        /// <summary>The folder the settings and data files are read from.</summary>
        public string ConfigDir { get; private set; }

        /// <summary>Finds the configuration folder; the start stops here when it is missing.</summary>
        public void Initialize()
        {
            ConfigDir = PathManager.GetCfgDir();
            if (!Directory.Exists(ConfigDir))
                throw new DirectoryNotFoundException($"Configuration folder {ConfigDir} not found");
            Singleton<LogManager>.Instance.Write("INFO", "System", "CONFIG", $"Configuration folder {ConfigDir}");
        }
    }
}
