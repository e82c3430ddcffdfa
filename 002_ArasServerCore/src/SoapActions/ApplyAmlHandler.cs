/*
 * Handles the ApplyAml action by passing its input and output documents unchanged to the injected
 * IApplyAml service; nothing is returned.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	/// <summary>
	/// <see cref="IActionHandler{TAction}"/> that implements <see cref="ApplyAml"/>.
	/// </summary>
	internal sealed class ApplyAmlHandler: IActionHandler<ApplyAml>
	{
		private readonly IApplyAml _applyAml;

		public ApplyAmlHandler(IApplyAml applyAml)
		{
			_applyAml = applyAml;
		}

		public void Invoke(ApplyAml action)
		{
			_applyAml.Apply(action.InDom, action.OutDom);
		}
	}
}
