/*
 * Load port task whose slot count is read from the EFEM.LoadPort.SlotNumber config value; status
 * follows the base availability mapping.
 */
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Modules
{
    public class LoadPortTask : ModuleTask
    {
        public LoadPortTask(ModuleName lp) : base(lp)
        {
            SlotNum = SC.GetValue<int>("EFEM.LoadPort.SlotNumber");
        }

        public override RState Run()
        {
            return base.Run();
        }
    }
}
