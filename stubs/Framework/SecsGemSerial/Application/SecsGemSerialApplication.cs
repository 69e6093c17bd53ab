// Stand-in for the maker's serial SECS library: SecsGemSerial.Application.SecsGemSerialApplication, a SECS-I link to an equipment on a serial port. No OS port is opened: it works on the simulated device end (DeviceLink) of its port.
using System;
using System.Collections.Generic;
using System.Linq;
using MECF.Framework.Common.Communications;
using SecsGemSerial.Core;
using SecsGemSerial.Core.EnumData;
using SecsGemSerial.Core.Model;

namespace SecsGemSerial.Application
{
    /// <summary>
    /// Messages are written to the port's DeviceLink as text lines: "S1F17" (remote control),
    /// "S1F3" (status query), "S2F41 &lt;command&gt;" (remote command). Lines the device sends
    /// back: "ALARM &lt;text&gt;" raises OnAlarm; "SVID &lt;map&gt; &lt;e84&gt;" (digit strings, one per
    /// slot / signal) is the status the next QueryAllSvids returns.
    /// </summary>
    public class SecsGemSerialApplication
    {
        private const string EOL = "\r";
        private readonly object _locker = new object();
        private readonly DeviceLink _link;
        private bool _open;
        private SmifData _lastStatus;

        public SecsGemSerialApplication(string name, SerialOptions serialOptions, SecsGemSerialOptions secsGemSerialOptions)
        {
            Name = name;
            SerialOptions = serialOptions;
            Options = secsGemSerialOptions;
            _link = DeviceLink.Get(serialOptions.Port);
            _link.Received += OnReceived;
        }

        public event Action<string> OnAlarm;

        public string Name { get; }

        public SerialOptions SerialOptions { get; }

        public SecsGemSerialOptions Options { get; }

        public void Initialize()
        {
            lock (_locker)
            {
                if (!_open)
                    _open = _link.Open();
            }
        }

        public bool RemoteControl(out string outMsg)
        {
            return Send("S1F17", out outMsg);
        }

        public bool RemoteCommand(EnumRemoteCmd command, out string outMsg)
        {
            return Send("S2F41 " + command, out outMsg);
        }

        /// <summary>Sends the status query; returns the last status the device reported (null before any).</summary>
        public SmifData QueryAllSvids(out string outMsg)
        {
            if (!Send("S1F3", out outMsg))
                return null;
            lock (_locker)
            {
                return _lastStatus;
            }
        }

        private bool Send(string message, out string outMsg)
        {
            lock (_locker)
            {
                if (!_open)
                {
                    outMsg = $"{SerialOptions.Port} is not open";
                    return false;
                }
            }
            _link.Record(DeviceLink.TextEncoding.GetBytes(message + EOL));
            outMsg = string.Empty;
            return true;
        }

        private void OnReceived(byte[] data)
        {
            string text = DeviceLink.TextEncoding.GetString(data);
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("ALARM "))
                {
                    OnAlarm?.Invoke(line.Substring(6));
                }
                else if (line.StartsWith("SVID "))
                {
                    string[] parts = line.Substring(5).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int[] map = Digits(parts.Length > 0 ? parts[0] : string.Empty);
                    lock (_locker)
                    {
                        _lastStatus = new SmifData
                        {
                            WaferMap = map,
                            WaferCount = map.Count(v => v != 0),
                            E84Signals = Digits(parts.Length > 1 ? parts[1] : string.Empty),
                        };
                    }
                }
            }
        }

        private static int[] Digits(string text)
        {
            var values = new List<int>();
            foreach (char c in text)
            {
                if (char.IsDigit(c))
                    values.Add(c - '0');
            }
            return values.ToArray();
        }
    }
}
