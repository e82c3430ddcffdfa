/*
 * Runs the ApplyUpdate SOAP action by forwarding the request and response documents to
 * IApplyUpdate.Apply unchanged.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Among the shown handlers only this one sets CheckSecurity; the flag reaches
    /// SoapActionsRegistry with the other attribute values.
    /// </summary>
    [SoapAction(Name, CheckSecurity = true)]
    internal sealed class ApplyUpdateSoapAction : ISoapActionHandler
    {
        private const string Name = "ApplyUpdate";
        private readonly IApplyUpdate _applyUpdate;

        public ApplyUpdateSoapAction(IApplyUpdate applyUpdate)
        {
            _applyUpdate = applyUpdate;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _applyUpdate.Apply(inDom, outDom);
        }
    }
}
