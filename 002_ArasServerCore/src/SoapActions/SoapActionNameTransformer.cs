/*
 * Converts a SOAP action name to another style. The registry extension also checks whether an
 * action exists and whether it needs a security check.
 */
namespace Aras.Server.Core.SoapActions
{
    internal interface ISoapActionNameTransformer
    {
        string TransformSoapActionStyle(string soapAction);
    }

    internal interface ISoapActionsRegistry : ISoapActionNameTransformer
    {
        bool HasSoapAction(string soapAction);
        bool IsSecurityCheckRequired(string soapActionName);
    }
}
