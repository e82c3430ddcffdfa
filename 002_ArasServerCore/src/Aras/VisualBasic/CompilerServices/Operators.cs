/*
 * Forwards VB string comparison to the Microsoft.VisualBasic runtime; TextCompare selects text
 * comparison instead of binary.
 */
namespace Aras.VisualBasic.CompilerServices
{
    internal sealed class Operators
    {
        public static int CompareString(string Left, string Right, bool TextCompare)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Operators.CompareString(Left, Right, TextCompare);
        }
    }
}
