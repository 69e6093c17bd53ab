// Stand-in for the maker's framework: Torrozo.Core.RT.RecipeCenter.RecipeFileManager, reads and writes the recipe and sequence files (kept as files under the app folder's Recipes/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Venus_Core;

namespace Torrozo.Core.RT.RecipeCenter
{
    /// <summary>
    /// A recipe is the file &lt;RecipeFolder&gt;/&lt;chamber&gt;/&lt;type&gt;/&lt;name&gt;&lt;ext&gt;, a sequence
    /// &lt;SequenceFolder&gt;/&lt;name&gt;&lt;ext&gt;, as the contexts given to Initialize say. A file that
    /// is missing or unreadable reads as "" (logged).
    /// </summary>
    public class RecipeFileManager
    {
        private IRecipeFileContext _recipeContext;
        private ISequenceFileContext _sequenceContext;

        public static RecipeFileManager Instance => Singleton<RecipeFileManager>.Instance;

        public void Initialize(IRecipeFileContext recipeContext, ISequenceFileContext sequenceContext)
        {
            _recipeContext = recipeContext ?? throw new ArgumentNullException(nameof(recipeContext));
            _sequenceContext = sequenceContext ?? throw new ArgumentNullException(nameof(sequenceContext));
            Directory.CreateDirectory(_recipeContext.RecipeFolder);
            Directory.CreateDirectory(_sequenceContext.SequenceFolder);
        }

        /// <summary>The recipe's text; with needValidation, "" unless it reads as a recipe.</summary>
        public string LoadRecipe(string chamberId, string recipeName, bool needValidation, string recipeType)
        {
            string content = ReadFile(RecipePath(chamberId, recipeType, recipeName));
            if (needValidation && content.Length > 0 && !IsRecipe(content))
            {
                LOG.Write(eEvent.ERR_RECIPE, chamberId, $"{recipeType} recipe {recipeName} is not a valid recipe");
                return "";
            }
            return content;
        }

        /// <summary>A PM's process recipe, as the host asks for it.</summary>
        public string LoadEAPRecipe(string chamberId, string recipeName, bool needValidation)
            => LoadRecipe(chamberId, recipeName, needValidation, RecipeType.Process.ToString());

        public string LoadRecipeByPath(string path) => ReadFile(path);

        /// <summary>
        /// Writes the recipe; with needValidation it is refused unless it reads as a recipe, with
        /// needBackup the file it replaces is kept as &lt;file&gt;.bak.
        /// </summary>
        public bool SaveRecipe(string chamberId, string recipeType, string recipeName, string recipeContent, bool needValidation, bool needBackup)
        {
            if (needValidation && !IsRecipe(recipeContent))
            {
                LOG.Write(eEvent.ERR_RECIPE, chamberId, $"{recipeType} recipe {recipeName} not saved: not a valid recipe");
                return false;
            }
            string path = RecipePath(chamberId, recipeType, recipeName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (needBackup && File.Exists(path))
                    File.Copy(path, path + ".bak", true);
                File.WriteAllText(path, recipeContent ?? "");
                return true;
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"Save recipe {path}: ", ex);
                return false;
            }
        }

        /// <summary>The sequence's text; with needValidation, "" when it is empty.</summary>
        public string GetSequence(string sequenceName, bool needValidation)
        {
            string content = ReadFile(SequencePath(sequenceName));
            if (needValidation && string.IsNullOrWhiteSpace(content))
                return "";
            return content;
        }

        /// <summary>The names of the sequence files (subfolders kept as name parts), sorted.</summary>
        public List<string> GetSequenceNameList()
        {
            string folder = SequenceContext.SequenceFolder;
            string ext = SequenceContext.SequenceExtension;
            if (!Directory.Exists(folder))
                return new List<string>();
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Directory.GetFiles(folder, "*" + ext, SearchOption.AllDirectories)
                .Select(f => Path.GetFullPath(f).Substring(root.Length))
                .Select(f => f.Substring(0, f.Length - ext.Length))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        private IRecipeFileContext RecipeContext => _recipeContext ?? throw new InvalidOperationException("RecipeFileManager is not initialized");

        private ISequenceFileContext SequenceContext => _sequenceContext ?? throw new InvalidOperationException("RecipeFileManager is not initialized");

        private string RecipePath(string chamberId, string recipeType, string recipeName)
            => Path.Combine(RecipeContext.RecipeFolder, chamberId ?? "", recipeType ?? "", (recipeName ?? "") + RecipeContext.RecipeExtension);

        private string SequencePath(string sequenceName)
            => Path.Combine(SequenceContext.SequenceFolder, (sequenceName ?? "") + SequenceContext.SequenceExtension);

        private static bool IsRecipe(string content)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(content) && Recipe.Load(content) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ReadFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path);
                Singleton<LogManager>.Instance.Write("WARN", "System", "RECIPE", $"File {path} not found");
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"Read {path}: ", ex);
            }
            return "";
        }
    }
}
