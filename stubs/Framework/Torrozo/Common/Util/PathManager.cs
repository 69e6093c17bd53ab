// Stand-in for the maker's framework: Torrozo.Common.Util.PathManager, the application's folders.
using System;
using System.IO;

namespace Torrozo.Common.Util
{
    public static class PathManager
    {
        /// <summary>The folder of the running program, ending in a separator.</summary>
        public static string GetAppDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The Config folder under the app dir, ending in a backslash as the callers concatenate
        /// further backslash-separated parts (under Mono these resolve with MONO_IOMAP=all).
        /// </summary>
        public static string GetCfgDir()
        {
            return GetAppDir() + "Config\\";
        }
    }
}
