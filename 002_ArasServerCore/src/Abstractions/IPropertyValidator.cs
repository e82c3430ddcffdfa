using System.Text.RegularExpressions;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Validation of property names (CallContext.PropertyValidator).
    /// </summary>
    public interface IPropertyValidator
    {
        /// <summary>
        /// Matches property names that are reserved words.
        /// </summary>
        Regex PropertyNameValidationByReservedWordsRegex { get; }
    }
}
