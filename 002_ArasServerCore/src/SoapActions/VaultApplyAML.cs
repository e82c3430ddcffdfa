/*
 * Binds the VaultApplyAml SOAP action to a record holding the request and response documents. Its
 * handler passes both documents, along with the action name, to the shared vault action processor.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

using System.Xml;



namespace Aras.Server.Core.SoapActions
{
    [SoapAction(ApplyAmlActionName)]
    internal sealed record VaultApplyAML(XmlDocument InDom, XmlDocument OutDom)
      : IAction
    {
        /// <summary>
        /// This single constant both names the SOAP action and is passed to the processor, so the
        /// two cannot drift apart.
        /// </summary>
        internal const string ApplyAmlActionName = "VaultApplyAml";
    }

    internal sealed class VaultApplyAMLHandler : IActionHandler<VaultApplyAML>
    {
        private readonly IVaultActionProcessor _vaultActionProcessor;

        public VaultApplyAMLHandler(IVaultActionProcessor vaultActionProcessor)
        {
            _vaultActionProcessor = vaultActionProcessor;
        }

        public void Invoke(VaultApplyAML action)
        {
            // Passing the name lets one processor serve this action and VaultApplyItem alike.
            _vaultActionProcessor.Process(action.InDom, action.OutDom, VaultApplyAML.ApplyAmlActionName);
        }
    }
}
