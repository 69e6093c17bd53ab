// Stand-in for the maker's framework: MECF.Framework.Common.Communications.AsyncSocketDevice, a TCP link to a device. It opens no socket: writes are kept on the DeviceLink of its address, and the device's reply given there comes back through OnDataChanged.
using System;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// Socket link by address ("ip:port" or "ip"). Connect succeeds unless the address's
    /// <see cref="DeviceLink.RefuseOpen"/> is set; every chunk the device sends is raised as bytes
    /// through <see cref="OnDataChanged"/>. The delimiter names the framing of the real device and
    /// is kept for reference only, since replies are handed on as received.
    /// </summary>
    public class AsyncSocketDevice : IDisposable
    {
        private readonly object _lock = new object();
        private DeviceLink _link;

        public AsyncSocketDevice(string address, string newLine = "\r")
        {
            Address = address;
            NewLine = newLine;
        }

        public string Address { get; private set; }

        public string NewLine { get; }

        public bool IsConnected { get; private set; }

        public event Action<byte[]> OnDataChanged;

        public event Action<ErrorEventArgsDevice> OnErrorHappened;

        public bool Connect(string address)
        {
            lock (_lock)
            {
                if (IsConnected)
                    Disconnect();
                if (!string.IsNullOrEmpty(address))
                    Address = address;
                var link = DeviceLink.Get(Address);
                if (!link.Open())
                {
                    RaiseError("ConnectFailed", $"{Address} connect failed");
                    return false;
                }
                _link = link;
                _link.Received += OnLinkReceived;
                _link.ErrorRaised += OnLinkError;
                IsConnected = true;
                return true;
            }
        }

        public bool ReConnect(string address)
        {
            return Connect(address);
        }

        public bool Disconnect()
        {
            lock (_lock)
            {
                if (!IsConnected)
                    return true;
                _link.Received -= OnLinkReceived;
                _link.ErrorRaised -= OnLinkError;
                _link.Close();
                _link = null;
                IsConnected = false;
                return true;
            }
        }

        public bool Write(byte[] data)
        {
            DeviceLink link;
            lock (_lock)
                link = IsConnected ? _link : null;
            if (link == null)
            {
                RaiseError("NotConnected", $"{Address} is not connected, write failed");
                return false;
            }
            link.Record(data ?? new byte[0]);
            return true;
        }

        public bool Write(string msg)
        {
            return Write(DeviceLink.TextEncoding.GetBytes(msg ?? string.Empty));
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void OnLinkReceived(byte[] data)
        {
            Deliver(() => OnDataChanged?.Invoke(data));
        }

        private void OnLinkError(string message)
        {
            RaiseError("LinkError", message);
        }

        private void RaiseError(string code, string reason)
        {
            Deliver(() => OnErrorHappened?.Invoke(new ErrorEventArgsDevice(code, reason)));
        }

        // A driver's handler that throws must not break the link; the fault is logged.
        private void Deliver(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Address} receive handler failed: ", ex);
            }
        }
    }
}
