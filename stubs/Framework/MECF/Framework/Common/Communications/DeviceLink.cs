// Stand-in for the maker's framework: the far end of its serial and socket links (AsyncSerialPort, AsyncSocketDevice). No OS port is opened; this keeps what a driver writes and hands it the device's reply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// One simulated device end, found by the port name or address the driver opens ("COM3",
    /// "127.0.0.1:502"). Every link class that opens the same name shares it. A test, or an RtHost
    /// line <c>DEV &lt;port&gt; &lt;text&gt;</c>, reads what the driver wrote (<see cref="Written"/>,
    /// <see cref="WrittenText"/>) and gives the device's reply (<see cref="Reply(string)"/>), which
    /// reaches the driver through the same events a real port raises.
    /// </summary>
    public class DeviceLink
    {
        /// <summary>Text written and replied is mapped one char per byte (ISO-8859-1), so binary frames round-trip.</summary>
        public static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);

        private static readonly ConcurrentDictionary<string, DeviceLink> Links =
            new ConcurrentDictionary<string, DeviceLink>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private readonly List<byte[]> _written = new List<byte[]>();

        private DeviceLink(string address)
        {
            Address = address;
        }

        /// <summary>The link for this port name or address, created on first use.</summary>
        public static DeviceLink Get(string address)
        {
            return Links.GetOrAdd(address ?? string.Empty, a => new DeviceLink(a));
        }

        /// <summary>The link for this port name or address, or null if nothing has used it.</summary>
        public static DeviceLink Find(string address)
        {
            return Links.TryGetValue(address ?? string.Empty, out var link) ? link : null;
        }

        /// <summary>The names of all links used so far.</summary>
        public static ICollection<string> Addresses => Links.Keys;

        public string Address { get; }

        /// <summary>How many link objects hold this end open.</summary>
        public int OpenCount { get; private set; }

        public bool IsOpen => OpenCount > 0;

        /// <summary>Set by a test to make the next opens fail, as an absent or busy port does.</summary>
        public bool RefuseOpen { get; set; }

        /// <summary>Raised with the bytes a driver wrote, after they are kept (e.g. for a test that answers each request).</summary>
        public event Action<DeviceLink, byte[]> DataWritten;

        internal event Action<byte[]> Received;

        internal event Action<string> ErrorRaised;

        /// <summary>Every write the drivers made on this link, oldest first.</summary>
        public IList<byte[]> Written
        {
            get { lock (_lock) return _written.ConvertAll(b => (byte[])b.Clone()); }
        }

        /// <summary>Every write as text (one char per byte), oldest first.</summary>
        public IList<string> WrittenMessages
        {
            get { lock (_lock) return _written.ConvertAll(b => TextEncoding.GetString(b)); }
        }

        /// <summary>All writes joined as text.</summary>
        public string WrittenText
        {
            get { lock (_lock) return string.Concat(_written.ConvertAll(b => TextEncoding.GetString(b))); }
        }

        /// <summary>The last write, or null.</summary>
        public byte[] LastWritten
        {
            get { lock (_lock) return _written.Count == 0 ? null : (byte[])_written[_written.Count - 1].Clone(); }
        }

        public void ClearWritten()
        {
            lock (_lock) _written.Clear();
        }

        /// <summary>Hands the driver these bytes as received from the device.</summary>
        public void Reply(byte[] data)
        {
            Received?.Invoke(data ?? new byte[0]);
        }

        /// <summary>Hands the driver this text (one byte per char) as received from the device.</summary>
        public void Reply(string text)
        {
            Reply(TextEncoding.GetBytes(text ?? string.Empty));
        }

        /// <summary>Like <see cref="Reply(string)"/>, with the escapes of <see cref="Unescape"/> decoded first.</summary>
        public void ReplyEscaped(string text)
        {
            Reply(Unescape(text));
        }

        /// <summary>Makes the link report an error to the drivers that hold it open, as a broken line does.</summary>
        public void RaiseError(string message)
        {
            ErrorRaised?.Invoke(message);
        }

        /// <summary>
        /// Decodes \r, \n, \t, \0, \\ and \xHH (one byte) so a one-line command can carry control
        /// characters and binary frames; other characters are taken as one byte each.
        /// </summary>
        public static byte[] Unescape(string text)
        {
            var bytes = new List<byte>();
            text = text ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    switch (n)
                    {
                        case 'r': bytes.Add(0x0D); i++; continue;
                        case 'n': bytes.Add(0x0A); i++; continue;
                        case 't': bytes.Add(0x09); i++; continue;
                        case '0': bytes.Add(0x00); i++; continue;
                        case '\\': bytes.Add((byte)'\\'); i++; continue;
                        case 'x':
                            if (i + 3 < text.Length && byte.TryParse(text.Substring(i + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                            {
                                bytes.Add(b);
                                i += 3;
                                continue;
                            }
                            break;
                    }
                }
                bytes.Add((byte)c);
            }
            return bytes.ToArray();
        }

        internal bool Open()
        {
            lock (_lock)
            {
                if (RefuseOpen)
                    return false;
                OpenCount++;
                return true;
            }
        }

        internal void Close()
        {
            lock (_lock)
            {
                if (OpenCount > 0)
                    OpenCount--;
            }
        }

        internal void Record(byte[] data)
        {
            var copy = (byte[])data.Clone();
            lock (_lock) _written.Add(copy);
            DataWritten?.Invoke(this, copy);
        }
    }
}
