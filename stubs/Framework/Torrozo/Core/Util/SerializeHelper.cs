// Stand-in for the maker's framework: Torrozo.Core.Util.SerializeHelper, JSON copy, parse and file writing.
using System.IO;
using Newtonsoft.Json;
using Torrozo.Common.Util;

namespace Torrozo.Core.Util
{
    public class SerializeHelper
    {
        public static SerializeHelper Instance => Singleton<SerializeHelper>.Instance;

        /// <summary>A deep copy made by a JSON round trip.</summary>
        public static T DeepCopyJson<T>(T obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        public T JsonStringToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Writes the object as indented JSON; a relative path is taken under the app dir, folders are created.</summary>
        public void WriteToJsonFile<T>(T obj, string path)
        {
            string full = Path.IsPathRooted(path) ? path : Path.Combine(PathManager.GetAppDir(), path);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(full, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }
}
