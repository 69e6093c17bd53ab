// Stand-in for the maker's framework: MECF.Framework.RT.Core.Applications.RtApplication, starts and stops the RT program through its loader.
using System;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.RT.Core.Applications
{
    public class RtApplication
    {
        private readonly object _lock = new object();
        private bool _running;

        public IRtInstance Instance { get; private set; }

        public bool IsRunning => _running;

        /// <summary>Runs the instance's loader Initialize once; a failure is logged and rethrown.</summary>
        public void Initialize(IRtInstance instance)
        {
            lock (_lock)
            {
                if (_running)
                    return;
                Instance = instance ?? throw new ArgumentNullException(nameof(instance));
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                try
                {
                    instance.Loader.Initialize();
                    _running = true;
                    Singleton<LogManager>.Instance.Write("INFO", "System", "", $"{instance.SystemName} RT started");
                }
                catch (Exception ex)
                {
                    LOG.WriteExeption("RT initialization failed: ", ex);
                    throw;
                }
            }
        }

        /// <summary>Runs the loader's Terminate once after a successful Initialize.</summary>
        public void Terminate()
        {
            lock (_lock)
            {
                if (!_running)
                    return;
                _running = false;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                Singleton<LogManager>.Instance.Write("INFO", "System", "", $"{Instance.SystemName} RT terminating");
                Instance.Loader.Terminate();
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LOG.WriteExeption("Unhandled exception: ", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }
    }
}
