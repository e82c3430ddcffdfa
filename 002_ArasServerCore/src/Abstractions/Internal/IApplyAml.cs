/*
 * Declares applying an AML document, writing results into a response document.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IApplyAml
    {
        void Apply(XmlDocument amlDom, XmlDocument passedResponseDom);
    }
}
