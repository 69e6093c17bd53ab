using System.IO;
using Torrozo.Core.RT.RecipeCenter;

namespace Venus_RT.Backends
{
    /// <summary>
    /// Sequences are kept as Recipes/Sequence/&lt;name&gt;.seq under the app folder.
    /// </summary>
    public class VenusSequenceFileContext : ISequenceFileContext
    {
        public string SequenceFolder => Path.Combine("Recipes", "Sequence");

        public string SequenceExtension => ".seq";
    }
}
