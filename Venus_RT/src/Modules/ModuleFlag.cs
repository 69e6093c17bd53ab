/*
 * Holds a module's priority, moving status and in-use flag; a new flag starts idle and marked in
 * use.
 */
namespace Venus_RT.Modules
{
    class ModuleFlag
    {
        public ModulePriority Priority { get; set; }
        public MovingStatus MovingStatus { get; set; }
        public bool InUsed { get; set; }

        public ModuleFlag(ModulePriority _priority)
        {
            Priority = _priority;
            MovingStatus = MovingStatus.Idle;
            InUsed = true;
        }
    }
}
