/*
 * Starts the WPF app by initializing the shared RtApplication singleton with an RtInstance after
 * base startup, and terminates it before base exit handling.
 */
using System.Windows;

namespace Venus_RT
{
    using Torrozo.Core.Util;
    using MECF.Framework.RT.Core.Applications;
    using Venus_RT.Modules;

    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Singleton<RtApplication>.Instance.Initialize(new RtInstance());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Singleton<RtApplication>.Instance.Terminate();
            base.OnExit(e);
        }
    }
}
