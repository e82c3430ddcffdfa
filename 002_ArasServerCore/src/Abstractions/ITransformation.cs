using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Text substitution (CallContext.Transformation).
    /// </summary>
    public interface ITransformation
    {
        /// <summary>
        /// First stage of the substitution of the body.
        /// </summary>
        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        string SubstitutionStage1(ref string body);

        /// <summary>
        /// Substitutes the variables of the body with values taken from xmlDom.
        /// </summary>
        string Substitution(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom);
    }
}
