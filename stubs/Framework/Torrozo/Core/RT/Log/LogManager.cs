// Stand-in for the maker's framework: Torrozo.Core.RT.Log.LogManager, appends timestamped lines to the log file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Torrozo.Common.Util;

namespace Torrozo.Core.RT.Log
{
    public class LogManager
    {
        private readonly object _lock = new object();
        private readonly List<string> _pending = new List<string>();
        private StreamWriter _writer;

        public string LogFile { get; private set; }

        /// <summary>
        /// Opens &lt;app dir&gt;/Logs/RT_yyyyMMdd.log for appending. Lines written before this are kept
        /// and written first.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                if (_writer != null)
                    return;
                string dir = Path.Combine(PathManager.GetAppDir(), "Logs");
                Directory.CreateDirectory(dir);
                LogFile = Path.Combine(dir, $"RT_{DateTime.Now:yyyyMMdd}.log");
                _writer = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                foreach (var line in _pending)
                    _writer.WriteLine(line);
                _pending.Clear();
            }
        }

        /// <summary>Appends "time level module id message" as one line.</summary>
        public void Write(string level, string module, string id, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{module}] {(string.IsNullOrEmpty(id) ? "" : id + " ")}{message}";
            lock (_lock)
            {
                if (_writer != null)
                    _writer.WriteLine(line);
                else if (_pending.Count < 10000)
                    _pending.Add(line);
            }
        }

        public void Terminate()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
