namespace Aras.Server.Core.InternalMethods.DSS
{
    /// <summary>
    /// Checks item type names against those that are not supported.
    /// </summary>
    internal interface INotSupportedItemTypesValidator
    {
        NotSupportedItemTypesValidationResult Validate(IEnumerable<string> itemTypeNames);
    }
}
