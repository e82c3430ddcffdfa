/*
 * Exposes the internal validator's regex for checking property names against reserved words,
 * reading it from the inner service on each access without caching it.
 */
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class PropertyValidator : IPropertyValidator
    {
        private readonly Aras.Server.Core.Abstractions.Internal.IPropertyValidator _propertyValidator;

        internal PropertyValidator(Aras.Server.Core.Abstractions.Internal.IPropertyValidator propertyValidator)
        {
            _propertyValidator = propertyValidator;
        }

        /// <inheritdoc />
        public Regex PropertyNameValidationByReservedWordsRegex => _propertyValidator.PropertyNameValidationByReservedWordsRegex;
    }
}
