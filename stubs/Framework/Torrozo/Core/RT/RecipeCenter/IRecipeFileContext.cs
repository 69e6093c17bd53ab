// Stand-in for the maker's framework: Torrozo.Core.RT.RecipeCenter.IRecipeFileContext, where a program keeps its recipe files.
namespace Torrozo.Core.RT.RecipeCenter
{
    public interface IRecipeFileContext
    {
        /// <summary>The folder holding &lt;chamber&gt;/&lt;type&gt;/&lt;name&gt;&lt;extension&gt;.</summary>
        string RecipeFolder { get; }

        /// <summary>The extension of a recipe file, with its dot.</summary>
        string RecipeExtension { get; }
    }
}
