using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
	/// <summary>
	/// The class represents the action to Apply an AML query to the database.
	/// </summary>
	[SoapAction("ApplyAML")]
	internal sealed record ApplyAml(XmlDocument InDom, XmlDocument OutDom): IAction;
}
