// Stand-in for the maker's framework: MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.AsyncSocket, the socket link of the EFEM and robot controllers. No OS socket is opened: it works on the simulated device end (DeviceLink) of its address.
using System;
using MECF.Framework.Common.Communications;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot
{
    /// <summary>
    /// Connect(address) opens the DeviceLink of that address ("127.0.0.1:13000"); Write keeps the
    /// text there, and each reply given to the link (DeviceLink.Reply, an RtHost DEV line) reaches
    /// the driver as one OnDataChanged text. A refused open, a write while not connected and a
    /// link error raise OnErrorHappened.
    /// </summary>
    public class AsyncSocket
    {
        private readonly object _locker = new object();
        private DeviceLink _link;

        public AsyncSocket(string address, string newLine = "\r")
        {
            Address = address;
            NewLine = newLine;
        }

        public event Action<string> OnDataChanged;

        public event Action<ErrorEventArgs> OnErrorHappened;

        public string Address { get; private set; }

        /// <summary>The message terminator the driver uses; the driver adds it to what it writes.</summary>
        public string NewLine { get; }

        public bool IsConnected { get; private set; }

        public void Connect(string address)
        {
            lock (_locker)
            {
                if (IsConnected)
                    Disconnect();

                Address = address;
                _link = DeviceLink.Get(address);
                _link.Received += OnReceived;
                _link.ErrorRaised += OnLinkError;
                IsConnected = _link.Open();
            }

            if (!IsConnected)
                RaiseError($"Connect to {address} failed");
        }

        public void Disconnect()
        {
            lock (_locker)
            {
                if (_link == null)
                    return;
                _link.Received -= OnReceived;
                _link.ErrorRaised -= OnLinkError;
                if (IsConnected)
                    _link.Close();
                IsConnected = false;
                _link = null;
            }
        }

        /// <summary>Sends the text as written (one byte per char); false, with OnErrorHappened, when not connected.</summary>
        public bool Write(string msg)
        {
            DeviceLink link;
            lock (_locker)
            {
                link = IsConnected ? _link : null;
            }

            if (link == null)
            {
                RaiseError($"Write to {Address} failed: not connected");
                return false;
            }

            link.Record(DeviceLink.TextEncoding.GetBytes(msg ?? string.Empty));
            return true;
        }

        private void OnReceived(byte[] data)
        {
            OnDataChanged?.Invoke(DeviceLink.TextEncoding.GetString(data));
        }

        private void OnLinkError(string message)
        {
            RaiseError(message);
        }

        private void RaiseError(string reason)
        {
            OnErrorHappened?.Invoke(new ErrorEventArgs(reason));
        }
    }
}
