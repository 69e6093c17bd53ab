using Torrozo.Core.RT.RecipeCenter;

namespace Venus_RT.Backends
{
    /// <summary>
    /// Recipes are kept as Recipes/&lt;chamber&gt;/&lt;type&gt;/&lt;name&gt;.rcp under the app folder, the
    /// layout the PM schedulers read directly.
    /// </summary>
    public class VenusRecipeFileContext : IRecipeFileContext
    {
        public string RecipeFolder => "Recipes";

        public string RecipeExtension => ".rcp";
    }
}
