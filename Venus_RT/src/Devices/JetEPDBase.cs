using System.Collections.Generic;
using Torrozo.Core.RT.Device;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Common face of the endpoint-detection devices (EPDClient over its socket, EPDDevice over the EPD
    /// service). A PM finds its EPD by name and drives it through these members.
    /// </summary>
    public abstract class JetEPDBase : BaseDevice, IDevice
    {
        /// <summary>
        /// True once the endpoint of the running step has been reported.
        /// </summary>
        public abstract bool Captured { get; }
        public abstract bool IsEPDConnected { get; }
        public abstract EDPStatus Status { get; }
        public abstract List<string> CFGFileList { get; }

        public abstract bool Initialize();
        public abstract void Monitor();
        public abstract void Reset();
        public abstract void Terminate();

        public abstract void RecipeStart(string recipe);
        public abstract void RecipeStop();
        public abstract void StepStart(string cfgName, int index);
        public abstract void StepStop();
        public abstract void QueryConfigList();
    }
}
