// Stand-in for the maker's framework: MECF.Framework.Common.RecipeCenter.RecipeService, the operator UI's recipe service (hosted by the WCF service manager).
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.RecipeCenter
{
    public class RecipeService
    {
        /// <summary>The recipe's text, or "" when it does not exist.</summary>
        public string LoadRecipe(string chamberId, string recipeName, string recipeType)
            => Singleton<RecipeFileManager>.Instance.LoadRecipe(chamberId, recipeName, false, recipeType);

        public bool SaveRecipe(string chamberId, string recipeType, string recipeName, string recipeContent)
            => Singleton<RecipeFileManager>.Instance.SaveRecipe(chamberId, recipeType, recipeName, recipeContent, false, false);
    }
}
