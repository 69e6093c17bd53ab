using MECF.Framework.RT.Core.Applications;
using Torrozo.Core.Util;
using Venus_RT.Modules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Venus.Tests
{
    /// <summary>
    /// Starts the RT once per test run as the program does (App.OnStartup): RtApplication with
    /// RtInstance, hence ToolLoader, with the shipped configuration (App.config, Config/).
    /// </summary>
    public static class RtBoot
    {
        public static void Start()
        {
            // WPF's Application registers the pack:// URI scheme, which RtInstance's tray icon names.
            Assert.Equal("pack", System.IO.Packaging.PackUriHelper.UriSchemePack);
            Singleton<RtApplication>.Instance.Initialize(new RtInstance());
        }
    }
}
