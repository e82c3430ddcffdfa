/*
 * Contract most handlers here implement: Apply gets the request and response XmlDocuments.
 */
using System.Xml;

namespace Aras.Server.Core;

internal interface IActionHandler
{
    void Apply(XmlDocument inDom, XmlDocument outDom);
}
