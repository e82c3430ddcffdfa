/*
 * Binds the VaultApplyItem SOAP action to a record holding the request and response documents. Its
 * handler passes both documents, along with the action name, to the same vault action processor
 * that VaultApplyAML uses.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

using System.Xml;



namespace Aras.Server.Core.SoapActions
{
    [SoapAction(ApplyItemActionName)]
    internal sealed record VaultApplyItem(XmlDocument InDom, XmlDocument OutDom)
      : IAction
    {
        /// <summary>
        /// This single constant both names the SOAP action and is passed to the processor, so the
        /// two cannot drift apart.
        /// </summary>
        internal const string ApplyItemActionName = "VaultApplyItem";
    }

    internal sealed class VaultApplyItemHandler : IActionHandler<VaultApplyItem>
    {
        private readonly IVaultActionProcessor _vaultActionProcessor;

        public VaultApplyItemHandler(IVaultActionProcessor vaultActionProcessor)
        {
            _vaultActionProcessor = vaultActionProcessor;
        }

        public void Invoke(VaultApplyItem action)
        {
            // This handler differs from VaultApplyAMLHandler only in the action name it hands the
            // processor.
            _vaultActionProcessor.Process(action.InDom, action.OutDom, VaultApplyItem.ApplyItemActionName);
        }
    }
}
