/*
 * Creates request XML validators, general or limited to given actions.
 */
namespace Aras.Server.Core
{
    internal interface IXmlValidatorFactory
    {
        IRequestXmlValidator CreateRequestXmlValidator();
        IRequestXmlValidator CreateActionRequestXmlValidator(params string[] actions);
    }
}
