// Stand-in for the WPF application (App.xaml) and the operator UI on this machine: starts the RT as
// App.OnStartup does, then takes the UI's and the hardware's part from standard input, line by line.
using System;
using System.Globalization;
using System.Linq;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Twincat;
using MECF.Framework.RT.Core.Applications;
using SecsGem.Core.Application;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Venus_RT.Modules;

namespace RtHost
{
    /// <summary>
    /// Lines: OP &lt;operation&gt; [args…], DATA &lt;name&gt;, HOST &lt;command&gt; [args…],
    /// DEV &lt;port&gt; &lt;text&gt; (\r, \n, \xHH escapes), IO &lt;name&gt; &lt;value&gt;. Each argument
    /// or value is an int, a double, a bool or else a string. End of input stops the RT.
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
            object[] args = words.Skip(2).Select(Parse).ToArray();
            switch (verb)
            {
                case "OP":
                    return $"OP {words[1]}: {(OP.DoOperation(words[1], args) ? "accepted" : "refused")}";
                case "DATA":
                    object value = DATA.Poll(words[1]);
                    return $"{words[1]} = {(value == null ? "(none)" : Convert.ToString(value, CultureInfo.InvariantCulture))}";
                case "HOST":
                    bool ok = Singleton<SecGemApplication>.Instance.RemoteCommand(words[1], args, out string reason);
                    return $"HOST {words[1]}: {(ok ? "accepted" : "refused")} {reason}".TrimEnd();
                case "DEV":
                    DeviceLink link = DeviceLink.Find(words[1]);
                    if (link == null)
                        return $"DEV {words[1]}: no driver uses this port";
                    int at = line.IndexOf(words[1], line.IndexOf(' ')) + words[1].Length;
                    link.ReplyEscaped(line.Substring(at).TrimStart());
                    return $"DEV {words[1]}: reply given";
                case "IO":
                    if (args.Length != 1)
                        return "IO: give a name and one value";
                    return Singleton<TwincatAdoObjectManager>.Instance.SetVariable(words[1], args[0])
                        ? $"IO {words[1]} = {args[0]}"
                        : $"IO {words[1]}: no such PLC variable";
                default:
                    return $"{verb}: unknown; use OP, DATA, HOST, DEV or IO";
            }
        }

        private static object Parse(string word)
        {
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return i;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (bool.TryParse(word, out bool b))
                return b;
            return word;
        }
    }
}
