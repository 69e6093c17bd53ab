/*
 * Gives the process one shared event through which code reports that a module has raised an error.
 * Subscribers attach to the event, and any caller passes the module name to
 * OnEntityErrorRaiseChanged.
 */
using MECF.Framework.Common.Equipment;
using System;

namespace Venus_RT.Modules
{
    internal class EntityErrorRaiseTrigger
    {
        private EntityErrorRaiseTrigger() { }
        private static readonly object _Object = new object();
        private static EntityErrorRaiseTrigger instance;

        public static EntityErrorRaiseTrigger GetInstance()
        {
            // The lock makes concurrent first calls create only one instance.
            lock (_Object)
            {
                if (instance == null)
                {
                    instance = new EntityErrorRaiseTrigger();
                }
            }
            return instance;
        }

        //事件
        public event Action<ModuleName> EntityErrorRaiseChangedEvent;
        public void OnEntityErrorRaiseChanged(ModuleName moduleName)
        {
            EntityErrorRaiseChangedEvent?.Invoke(moduleName);
        }
    }
}
