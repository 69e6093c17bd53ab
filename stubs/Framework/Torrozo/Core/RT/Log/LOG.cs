// Stand-in for the maker's framework: Torrozo.Core.RT.Log.LOG, writes log lines and posts error/warning events.
using System;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Log
{
    public static class LOG
    {
        /// <summary>Raised for each error-level event written for a module (module, event).</summary>
        public static event Action<ModuleName, eEvent> ModuleErrorInterrupt;

        public static void Write(eEvent id, ModuleName module, string message, params object[] args) => Write(id, ModuleHelper.Name(module), message, args);

        /// <summary>Writes the parts as one line, joined by spaces.</summary>
        public static void Write(eEvent id, ModuleName module, string[] messages) => Write(id, ModuleHelper.Name(module), string.Join(" ", messages ?? new string[0]));

        /// <summary>
        /// Appends the line and, for a warning or error event (by LogDefineManager), raises the
        /// matching event; for an error of a module, also ModuleErrorInterrupt.
        /// </summary>
        public static void Write(eEvent id, string module, string message, params object[] args)
        {
            string text = Format(message, args);
            var level = LogDefineManager.GetLevel(id);
            Singleton<LogManager>.Instance.Write(LevelText(level), module, id.ToString(), text);
            if (level == EventLevel.Information)
                return;
            Singleton<EventManager>.Instance.PostLogEvent(module, level, id.ToString(), text);
            if (level >= EventLevel.Alarm && Enum.TryParse(module, out ModuleName mod) && Enum.IsDefined(typeof(ModuleName), mod))
            {
                var handlers = ModuleErrorInterrupt;
                handlers?.Invoke(mod, id);
            }
        }

        /// <summary>Appends the line only (no event).</summary>
        public static void WriteSingeLine(eEvent id, ModuleName module, string message) => WriteSingeLine(id, ModuleHelper.Name(module), message);

        public static void WriteSingeLine(eEvent id, string module, string message)
        {
            Singleton<LogManager>.Instance.Write(LevelText(LogDefineManager.GetLevel(id)), module, id.ToString(), message);
        }

        public static void WriteExeption(Exception ex) => WriteExeption("", ex);

        public static void WriteExeption(string message, Exception ex)
        {
            Singleton<LogManager>.Instance.Write("ERROR", "System", "EXCEPTION", message + ex);
        }

        private static string LevelText(EventLevel level) =>
            level == EventLevel.Information ? "INFO" : level == EventLevel.Warning ? "WARN" : "ERROR";

        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
                return message;
            if (message == null || !message.Contains("{"))
                return message + " " + string.Join(" ", args);
            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                return message + " " + string.Join(" ", args);
            }
        }
    }
}
