/*
 * Public facade for text substitution that forwards to the internal transformation service, both
 * directly and through an obsolete stage-one overload.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class Transformation : CCProxy, ITransformation
    {
        private readonly Aras.Server.Core.Abstractions.Internal.ITransformation _transformation;

        internal Transformation(Aras.Server.Core.Abstractions.Internal.ITransformation transformation)
        {
            _transformation = transformation;
        }

        ///<inheritdoc/>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public string SubstitutionStage1(ref string body)
        {
            // body is only read and never reassigned through ref, so the caller's string is
            // unchanged and the result comes back as the return value.
            return _transformation.SubstitutionStage1Internal(body);
        }

        /// <inheritdoc />
        public string Substitution(string body, bool doEscape4Xml, string matchName, XmlElement xmlDom)
        {
            return _transformation.Substitution(body, doEscape4Xml, matchName, xmlDom);
        }
    }
}
