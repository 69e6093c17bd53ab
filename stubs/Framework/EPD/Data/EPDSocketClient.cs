// Stand-in for the EPD unit's client library (EPD.Data.EPDSocketClient, shipped with the endpoint-detection unit,
// not part of the maker's framework). No socket is opened: Connect records the address ("ip:port") and reports the
// link up; each command is kept (Sent) and reported through OnSocketSend as its bytes (2-byte command code, then
// its arguments). The unit's answers come only from a test, through Reply / Fail on the client found by its
// address (Find): until then the unit stays silent (no connect or heartbeat reply, no endpoint).
using System;
using System.Collections.Generic;
using System.Text;

namespace EPD.Data
{
    public class EPDSocketClient
    {
        private static readonly Dictionary<string, EPDSocketClient> _clients = new Dictionary<string, EPDSocketClient>();
        private readonly List<Tuple<EPDCommand, byte[]>> _sent = new List<Tuple<EPDCommand, byte[]>>();

        public event Action OnConnect;
        public event Action OnDisconnect;
        public event Action<string, byte[]> OnSocketSend;
        public event Action<string, byte[], int> OnSocketReceive;
        public event Action<EPDCommand, object> OnEPDReply;
        public event Action<int, int> OnError;

        public string Address { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The commands written so far, oldest first.
        /// </summary>
        public List<Tuple<EPDCommand, byte[]>> Sent
        {
            get { lock (_sent) return new List<Tuple<EPDCommand, byte[]>>(_sent); }
        }

        /// <summary>
        /// The client that connected to this address last, or null.
        /// </summary>
        public static EPDSocketClient Find(string address)
        {
            lock (_clients)
            {
                _clients.TryGetValue(address, out var client);
                return client;
            }
        }

        /// <summary>
        /// Without an address (no ip) there is nothing to connect to and the link stays down.
        /// </summary>
        public void Connect(string ip, int port)
        {
            if (string.IsNullOrEmpty(ip))
                return;
            Address = $"{ip}:{port}";
            lock (_clients)
                _clients[Address] = this;
            IsConnected = true;
            OnConnect?.Invoke();
        }

        public void Disconnect()
        {
            if (!IsConnected)
                return;
            IsConnected = false;
            lock (_clients)
            {
                if (_clients.TryGetValue(Address, out var client) && client == this)
                    _clients.Remove(Address);
            }
            OnDisconnect?.Invoke();
        }

        public void ConnectEPD() => Send(EPDCommand.Connect);
        public void DisconnectEPD() => Send(EPDCommand.Disconnect);
        public void SendHeartBeat() => Send(EPDCommand.HeartBeat);
        public void SetMode(ushort mode) => Send(EPDCommand.SetOperateMode, UShortBytes(mode));
        public void SetRunStatus(ushort status) => Send(EPDCommand.SetRunStatus, UShortBytes(status));
        public void QueryConfigList() => Send(EPDCommand.QueryCfgList);
        public void RecipeStart(int channel, string recipe) => Send(EPDCommand.RecipeStart, ChannelAndText((byte)channel, recipe));
        public void RecipeStop(int channel) => Send(EPDCommand.RecipeStop, new[] { (byte)channel });
        public void Start(byte channel, string cfgName) => Send(EPDCommand.Start, ChannelAndText(channel, cfgName));
        public void Stop(byte channel) => Send(EPDCommand.Stop, new[] { channel });

        /// <summary>
        /// The unit answers a command (or reports an event): the answer's bytes are reported as received, then
        /// the decoded answer is handed on. Nothing arrives while the link is down.
        /// </summary>
        public void Reply(EPDCommand command, object data)
        {
            if (!IsConnected)
                return;
            var text = data == null ? new byte[0] : Encoding.ASCII.GetBytes(DataText(data));
            var bytes = Frame(command, text);
            OnSocketReceive?.Invoke(command.ToString(), bytes, bytes.Length);
            OnEPDReply?.Invoke(command, data);
        }

        /// <summary>
        /// The unit refuses a command with an error code.
        /// </summary>
        public void Fail(EPDCommand command, int errorCode)
        {
            if (!IsConnected)
                return;
            OnError?.Invoke((int)command, errorCode);
        }

        private void Send(EPDCommand command, byte[] args = null)
        {
            if (!IsConnected)
                return;
            var bytes = Frame(command, args ?? new byte[0]);
            lock (_sent)
                _sent.Add(Tuple.Create(command, bytes));
            OnSocketSend?.Invoke(command.ToString(), bytes);
        }

        private static byte[] Frame(EPDCommand command, byte[] args)
        {
            var bytes = new byte[2 + args.Length];
            bytes[0] = (byte)((int)command >> 8);
            bytes[1] = (byte)command;
            Array.Copy(args, 0, bytes, 2, args.Length);
            return bytes;
        }

        private static byte[] UShortBytes(ushort value) => new[] { (byte)(value >> 8), (byte)value };

        private static byte[] ChannelAndText(byte channel, string text)
        {
            var chars = Encoding.ASCII.GetBytes(text ?? string.Empty);
            var bytes = new byte[1 + chars.Length];
            bytes[0] = channel;
            Array.Copy(chars, 0, bytes, 1, chars.Length);
            return bytes;
        }

        private static string DataText(object data)
        {
            if (data is System.Collections.IEnumerable items && !(data is string))
            {
                var parts = new List<string>();
                foreach (var item in items)
                    parts.Add(item?.ToString());
                return string.Join(",", parts);
            }
            return data.ToString();
        }
    }
}
