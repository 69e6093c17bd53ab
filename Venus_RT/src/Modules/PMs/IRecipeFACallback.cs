/*
 * Declares recipe lifecycle notifications keyed by module and recipe name, with step calls adding
 * a step number, plus two enums, of which GasStep is internal.
 */
namespace Venus_RT.Modules.PMs
{
    public interface IRecipeFACallback
    {
        void RecipeStart(string module, string recipeName);

        void RecipeComplete(string module, string recipeName);

        void RecipeFailed(string module, string recipeName);

        void RecipeStepStart(string module, string recipeName, int stepNumber);

        void RecipeStepEnd(string module, string recipeName, int stepNumber);
    }

    public enum CMPressure
    {
        CM1,
        CM2
    }

    enum GasStep
    {
        kStartGas,
        kEnd
    }
}
