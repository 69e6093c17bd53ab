using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Venus_RT.Modules.PMs
{
    /// <summary>
    /// The chamber's recipe-side parameters that the transfer sets: whether the wafer is touched
    /// down on the pins when it is placed. The value is published as {Module}.RecipeCtrl.TouchDown.
    /// </summary>
    public class RecipeController
    {
        private readonly ModuleName _module;

        public bool TouchDown { get; private set; }

        public RecipeController(ModuleName module)
        {
            _module = module;
            DATA.Subscribe($"{module}.RecipeCtrl.TouchDown", () => TouchDown, SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        public void SetTouchDownParam(bool touchDown)
        {
            if (TouchDown != touchDown)
                LOG.Write(eEvent.INFO_PM, _module, $"{_module} touch down parameter set to {touchDown}");
            TouchDown = touchDown;
        }
    }
}
