/*
 * TM robot task holding two wafers; status comes from the base availability mapping.
 */
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Modules
{
    public class TMRobotTask : ModuleTask
    {
        public TMRobotTask(ModuleName tmRobot) : base(tmRobot)
        {
            SlotNum = 2;
        }

        public override RState Run()
        {
            return base.Run();
        }
    }
}
