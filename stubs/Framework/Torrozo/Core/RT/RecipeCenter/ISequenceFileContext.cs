// Stand-in for the maker's framework: Torrozo.Core.RT.RecipeCenter.ISequenceFileContext, where a program keeps its sequence files.
namespace Torrozo.Core.RT.RecipeCenter
{
    public interface ISequenceFileContext
    {
        /// <summary>The folder holding &lt;name&gt;&lt;extension&gt;.</summary>
        string SequenceFolder { get; }

        /// <summary>The extension of a sequence file, with its dot.</summary>
        string SequenceExtension { get; }
    }
}
