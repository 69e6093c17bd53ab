// Stand-in for the maker's framework: MECF.Framework.Common.Communications.AsyncSerialPort, a serial link to a device. It opens no OS port: writes are kept on the DeviceLink of its port name, and the device's reply given there comes back through OnBinaryDataChanged / OnDataChanged.
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// Serial link by port name. Every chunk the device sends is raised as bytes through
    /// <see cref="OnBinaryDataChanged"/>; in text (ASCII) mode the text is also cut into replies,
    /// each ending with <see cref="NewLine"/> (kept at its end), raised through
    /// <see cref="OnDataChanged"/>. Baud rate, data bits, parity and stop bits name the line
    /// settings of the real port and change nothing here.
    /// </summary>
    public class AsyncSerialPort
    {
        private const int MaxPendingText = 8192;

        private readonly object _lock = new object();
        private readonly StringBuilder _pendingText = new StringBuilder();
        private DeviceLink _link;
        private bool _isOpen;

        public AsyncSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, string newLine = "\r", bool isAsciiMode = true)
        {
            PortName = portName;
            BaudRate = baudRate;
            DataBits = dataBits;
            Parity = parity;
            StopBits = stopBits;
            NewLine = newLine;
            IsAsciiMode = isAsciiMode;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; }
        public int DataBits { get; }
        public Parity Parity { get; }
        public StopBits StopBits { get; }
        public string NewLine { get; }
        public bool IsAsciiMode { get; }

        /// <summary>A text reply, ending with NewLine (text mode only).</summary>
        public event Action<string> OnDataChanged;

        /// <summary>Every chunk of bytes received.</summary>
        public event Action<byte[]> OnBinaryDataChanged;

        /// <summary>A link error: the port can't be opened or written, or the line reports a fault.</summary>
        public event Action<string> OnErrorHappened;

        // Frame assembly for HandlePorts: the bytes gathered so far, whether a whole frame is in,
        // and that frame's text after the skipped head. The caller clears them once it has used them.
        public bool bValidate;
        public byte[] GetData = new byte[0];
        public StringBuilder str = new StringBuilder();

        public bool IsConnected => _isOpen;

        public bool IsOpen()
        {
            return _isOpen;
        }

        public bool Open()
        {
            lock (_lock)
            {
                if (_isOpen)
                    return true;
                var link = DeviceLink.Get(PortName);
                if (!link.Open())
                {
                    RaiseError($"{PortName} can not be opened");
                    return false;
                }
                _link = link;
                _link.Received += OnLinkReceived;
                _link.ErrorRaised += RaiseError;
                _isOpen = true;
                return true;
            }
        }

        public bool Close()
        {
            lock (_lock)
            {
                if (!_isOpen)
                    return true;
                _link.Received -= OnLinkReceived;
                _link.ErrorRaised -= RaiseError;
                _link.Close();
                _link = null;
                _isOpen = false;
                _pendingText.Clear();
                return true;
            }
        }

        /// <summary>Closes and opens again, on another port if a name is given.</summary>
        public bool ReConnect(string portName = null)
        {
            Close();
            if (!string.IsNullOrEmpty(portName))
                PortName = portName;
            return Open();
        }

        public bool Write(string msg)
        {
            return Write(DeviceLink.TextEncoding.GetBytes(msg ?? string.Empty));
        }

        public bool Write(byte[] data)
        {
            DeviceLink link;
            lock (_lock)
                link = _isOpen ? _link : null;
            if (link == null)
            {
                RaiseError($"{PortName} is not open, write failed");
                return false;
            }
            link.Record(data ?? new byte[0]);
            return true;
        }

        /// <summary>Drops received data not yet handed on.</summary>
        public void ClearPortBuffer()
        {
            lock (_lock)
                _pendingText.Clear();
            GetData = new byte[0];
            str.Clear();
            bValidate = false;
        }

        /// <summary>
        /// Gathers chunks into <see cref="GetData"/> until a frame of at least
        /// <paramref name="frameLength"/> bytes starting with <paramref name="header"/> is in; then
        /// GetData starts at that header, <see cref="str"/> holds the frame's text after its first
        /// <paramref name="skip"/> bytes, and <see cref="bValidate"/> is true. Gathered bytes that
        /// reach twice the frame length without a frame are logged under
        /// <paramref name="errorEvent"/> and dropped.
        /// </summary>
        public void HandlePorts(byte[] data, int frameLength, byte header, string module, eEvent errorEvent, int skip)
        {
            GetData = GetData.Concat(data ?? new byte[0]).ToArray();
            for (int i = 0; i < GetData.Length; i++)
            {
                if (GetData[i] == header && GetData.Length - i >= frameLength)
                {
                    GetData = GetData.Skip(i).ToArray();
                    str.Clear();
                    if (GetData.Length > skip)
                        str.Append(DeviceLink.TextEncoding.GetString(GetData, skip, GetData.Length - skip));
                    bValidate = true;
                    return;
                }
            }
            if (GetData.Length >= frameLength * 2)
            {
                LOG.Write(errorEvent, module, $"Receive invalidate data:{DeviceLink.TextEncoding.GetString(GetData)}");
                GetData = new byte[0];
            }
        }

        private void OnLinkReceived(byte[] data)
        {
            Deliver(() => OnBinaryDataChanged?.Invoke(data));
            if (!IsAsciiMode)
                return;

            var replies = new System.Collections.Generic.List<string>();
            lock (_lock)
            {
                _pendingText.Append(DeviceLink.TextEncoding.GetString(data));
                if (!string.IsNullOrEmpty(NewLine))
                {
                    string text = _pendingText.ToString();
                    int start = 0, end;
                    while ((end = text.IndexOf(NewLine, start, StringComparison.Ordinal)) >= 0)
                    {
                        replies.Add(text.Substring(start, end + NewLine.Length - start));
                        start = end + NewLine.Length;
                    }
                    _pendingText.Remove(0, start);
                }
                if (_pendingText.Length > MaxPendingText)
                    _pendingText.Clear();
            }
            foreach (var reply in replies)
                Deliver(() => OnDataChanged?.Invoke(reply));
        }

        private void RaiseError(string message)
        {
            Deliver(() => OnErrorHappened?.Invoke(message));
        }

        // A driver's handler that throws must not break the link (a real port reads on its own
        // thread), so the fault is logged and the next reply is handed on as usual.
        private void Deliver(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{PortName} receive handler failed: ", ex);
            }
        }
    }
}
