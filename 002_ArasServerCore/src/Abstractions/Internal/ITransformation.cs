/*
 * Substitutes values into a text body, optionally escaping for XML, with a separate first-stage
 * substitution.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ITransformation
    {
        string Substitution(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom);
        string SubstitutionStage1Internal(string body);
    }
}
