// Stand-in for the maker's framework: Torrozo.Core.RT.DataCollection.DataCollectionManager, logs the subscribed data values into the RT's database.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCollection
{
    /// <summary>
    /// Every second, the values of all data items subscribed with the flag SaveDB are written as
    /// one row (time, JSON object name → value) into the table data_collection.
    /// </summary>
    public class DataCollectionManager
    {
        private const int IntervalMs = 1000;
        private PeriodicJob _job;

        public string DatabaseName { get; private set; }

        public void Initialize(string databaseName)
        {
            DatabaseName = databaseName;
            if (_job != null)
                return;
            _job = new PeriodicJob(IntervalMs, Collect, "Data collection", true);
            Singleton<LogManager>.Instance.Write("INFO", "System", "DATA", $"Data collection into {databaseName} every {IntervalMs} ms");
        }

        public void Terminate()
        {
            _job?.Stop();
            _job = null;
        }

        private bool Collect()
        {
            var db = Singleton<DatabaseManager>.Instance;
            if (!db.IsConnected)
                return true;
            var values = Singleton<DataManager>.Instance.PollSaveDBItems();
            if (values.Count == 0)
                return true;
            db.Execute("INSERT INTO data_collection (time, data) VALUES (@p0, CAST(@p1 AS jsonb))", DateTime.Now, ToJson(values));
            return true;
        }

        /// <summary>A value that does not serialize is written as its text.</summary>
        private static string ToJson(Dictionary<string, object> values)
        {
            try
            {
                return JsonConvert.SerializeObject(values);
            }
            catch (JsonException)
            {
                return JsonConvert.SerializeObject(values.ToDictionary(p => p.Key, p => p.Value?.ToString()));
            }
        }
    }
}
