using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Checks that an update carries what ApplyUpdate uses to run and record it: the Number and
    /// Name of the update, and an Update element with its Type, Body and Data. The error names the
    /// missing element; the details give its path in the request Item.
    /// </summary>
    internal class ApplyUpdateItemValidator : IApplyUpdateItemValidator
    {
        private readonly IErrorLookup _errorLookup;

        public ApplyUpdateItemValidator(IErrorLookup errorLookup)
        {
            _errorLookup = errorLookup;
        }

        public (string error, string details) Validate(ApplyUpdateItem applyUpdateItem)
        {
            string missingElement = null;
            if (string.IsNullOrEmpty(applyUpdateItem.Number))
            {
                missingElement = "Number";
            }
            else if (string.IsNullOrEmpty(applyUpdateItem.Name))
            {
                missingElement = "Name";
            }
            else if (applyUpdateItem.Update == null)
            {
                missingElement = "Update";
            }
            else if (string.IsNullOrEmpty(applyUpdateItem.Update.Type))
            {
                missingElement = "Update/Type";
            }
            else if (string.IsNullOrEmpty(applyUpdateItem.Update.Body))
            {
                missingElement = "Update/Body";
            }
            else if (applyUpdateItem.Update.Data == null)
            {
                missingElement = "Update/Data";
            }

            if (missingElement == null)
            {
                return (null, null);
            }

            return (_errorLookup.Lookup("ApplyUpdate_ElementNotSpecified", missingElement), "Item/" + missingElement);
        }
    }
}
