/*
 * Declares applying an SQL request document, writing into another document.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IApplySql
    {
        void Apply(XmlDocument inDom, XmlDocument passedOutDom);
    }
}
