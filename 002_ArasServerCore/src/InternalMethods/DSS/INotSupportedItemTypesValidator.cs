namespace Aras.Server.Core.InternalMethods.DSS
{
    internal interface INotSupportedItemTypesValidator
    {
        NotSupportedItemTypesValidationResult Validate(IEnumerable<string> itemTypeNames);
    }
}
