/*
 * Declares text substitution over a body string, with an XML escaping flag, a match name and an
 * element. A stage-one form takes only the body.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ITransformation
    {
        string Substitution(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom);
        string SubstitutionStage1Internal(string body);
    }
}
