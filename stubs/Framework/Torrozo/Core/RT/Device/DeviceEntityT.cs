// Stand-in for the maker's framework: Torrozo.Core.RT.Device.DeviceEntityT<T>, the thread that monitors the devices.
using System.Threading;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    /// <summary>Runs Singleton&lt;T&gt;.Instance.Monitor() every Interval milliseconds between Initialize and Terminate.</summary>
    public class DeviceEntityT<T> where T : DeviceManagerBase, new()
    {
        private Thread _thread;
        private volatile bool _running;

        public int Interval { get; set; } = 50;

        public bool Initialize()
        {
            if (_running)
                return true;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "DeviceEntity" };
            _thread.Start();
            return true;
        }

        private void Run()
        {
            while (_running)
            {
                Singleton<T>.Instance.Monitor();
                Thread.Sleep(Interval);
            }
        }

        public void Terminate()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join(2000);
            _thread = null;
        }
    }
}
