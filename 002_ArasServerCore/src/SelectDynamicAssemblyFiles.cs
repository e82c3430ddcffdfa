/*
 * Main does nothing, so the response document is returned unchanged.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	internal class SelectDynamicAssemblyFiles : IInternalMethod
	{
		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
		}
	}
}
