// Stand-in for the WPF application (App.xaml) and the operator UI on this machine: starts the RT as
// App.OnStartup does, then takes the UI's and the hardware's part from standard input, line by line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.Twincat;
using MECF.Framework.RT.Core.Applications;
using SecsGem.Core.Application;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using Venus_RT.Modules;

namespace RtHost
{
    /// <summary>
    /// Lines: OP &lt;operation&gt; [args…], DATA &lt;name&gt;, HOST &lt;command&gt; [args…],
    /// DEV &lt;port&gt; [&lt;text&gt;] (\r, \n, \xHH escapes; no text: what the driver wrote),
    /// IO &lt;name&gt; &lt;value&gt;. Arguments are read by <see cref="Parse"/>; key=value words
    /// together are one dictionary. End of input stops the RT.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            // WPF's Application registers the pack:// URI scheme, which RtInstance's tray icon names.
            Console.WriteLine($"Pack URI scheme: {System.IO.Packaging.PackUriHelper.UriSchemePack}");
            try
            {
                Singleton<RtApplication>.Instance.Initialize(new RtInstance());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"RT start failed: {(ex is TypeInitializationException && ex.InnerException != null ? ex.InnerException : ex)}");
                return 1;
            }
            Console.WriteLine("RT started");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                try
                {
                    Console.WriteLine(Run(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{line}: failed: {ex.Message}");
                }
            }

            Singleton<RtApplication>.Instance.Terminate();
            Console.WriteLine("RT terminated");
            // Some drivers poll on foreground threads for the life of the process (CometRF), so the
            // process is ended here once the RT has terminated.
            Environment.Exit(0);
            return 0;
        }

        private static string Run(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToUpperInvariant();
            if (words.Length < 2)
                return $"{verb}: a name is missing";
            switch (verb)
            {
                case "OP":
                    return $"OP {words[1]}: {(OP.DoOperation(words[1], Arguments(words)) ? "accepted" : "refused")}";
                case "DATA":
                    object value = DATA.Poll(words[1]);
                    return $"{words[1]} = {(value == null ? "(none)" : Convert.ToString(value, CultureInfo.InvariantCulture))}";
                case "HOST":
                    bool ok = Singleton<SecGemApplication>.Instance.RemoteCommand(words[1], Arguments(words), out string reason);
                    return $"HOST {words[1]}: {(ok ? "accepted" : "refused")} {reason}".TrimEnd();
                case "DEV":
                    DeviceLink link = DeviceLink.Find(words[1]);
                    if (link == null)
                        return $"DEV {words[1]}: no driver uses this port";
                    if (words.Length == 2)
                    {
                        // What the driver wrote since the last look, one write a line, escaped as replies are typed.
                        IList<string> written = link.WrittenMessages;
                        link.ClearWritten();
                        return $"DEV {words[1]}: {written.Count} written" + string.Concat(written.Select(w => Environment.NewLine + "  " + string.Concat(w.Select(Escape))));
                    }
                    int at = line.IndexOf(words[1], line.IndexOf(' ')) + words[1].Length;
                    link.ReplyEscaped(line.Substring(at).TrimStart());
                    return $"DEV {words[1]}: reply given";
                case "IO":
                    object[] args = Arguments(words);
                    if (args.Length != 1)
                        return "IO: give a name and one value";
                    return Singleton<TwincatAdoObjectManager>.Instance.SetVariable(words[1], args[0])
                        ? $"IO {words[1]} = {args[0]}"
                        : $"IO {words[1]}: no such PLC variable";
                default:
                    return $"{verb}: unknown; use OP, DATA, HOST, DEV or IO";
            }
        }

        /// <summary>The words after the name, each read by <see cref="Parse"/>; key=value words together make one dictionary, in the place of the first.</summary>
        private static object[] Arguments(string[] words)
        {
            var args = new List<object>();
            Dictionary<string, object> dictionary = null;
            foreach (string word in words.Skip(2))
            {
                int equals = word.IndexOf('=');
                if (equals <= 0 || word.StartsWith("\""))
                {
                    args.Add(Parse(word));
                    continue;
                }
                if (dictionary == null)
                    args.Add(dictionary = new Dictionary<string, object>());
                dictionary[word.Substring(0, equals)] = Parse(word.Substring(equals + 1));
            }
            return args.ToArray();
        }

        /// <summary>
        /// "text" is that text; a move &lt;module&gt;.&lt;slot&gt;&gt;&lt;module&gt;.&lt;slot&gt;[.&lt;hand&gt;], or several joined by +,
        /// is a Queue&lt;MoveItem&gt;; a word with commas is a string[] of its parts; 1.5f is a float;
        /// then an int, a double, a bool or else the word.
        /// </summary>
        private static object Parse(string word)
        {
            if (word.Length >= 2 && word.StartsWith("\"") && word.EndsWith("\""))
                return word.Substring(1, word.Length - 2);
            if (word.Contains(">"))
                return new Queue<MoveItem>(word.Split('+').Select(Move));
            if (word.Contains(","))
                return word.Split(',');
            if (word.EndsWith("f") && float.TryParse(word.Substring(0, word.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                return f;
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return i;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (bool.TryParse(word, out bool b))
                return b;
            return word;
        }

        /// <summary>LLA.0&gt;TMRobot.0.Blade1: from a module's slot to a module's slot, with the hand (default None).</summary>
        private static MoveItem Move(string move)
        {
            string[] from = move.Split('>')[0].Split('.'), to = move.Split('>')[1].Split('.');
            Hand hand = to.Length > 2 ? (Hand)Enum.Parse(typeof(Hand), to[2]) : Hand.None;
            return new MoveItem(ModuleHelper.Converter(from[0]), int.Parse(from[1]), ModuleHelper.Converter(to[0]), int.Parse(to[1]), hand);
        }

        /// <summary>A written char as a reply is typed: \r, \n, \\, and \xHH outside printable ASCII.</summary>
        private static string Escape(char c)
        {
            switch (c)
            {
                case '\r': return "\\r";
                case '\n': return "\\n";
                case '\\': return "\\\\";
                default: return c >= ' ' && c < 127 ? c.ToString() : $"\\x{(int)c:X2}";
            }
        }
    }
}
