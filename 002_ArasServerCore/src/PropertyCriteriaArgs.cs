/*
 * Carries the inputs for one property search condition: the XML property node, the condition, the
 * value, the language code, the permission flag and the optional multi-type filtering setting.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal class PropertyCriteriaArgs
    {
        internal XmlElement PropertyNode { get; }

        internal string Condition { get; }

        /// <summary>
        /// Value is a writable field, unlike the other members, so callers can replace it after
        /// construction.
        /// </summary>
        internal string Value;

        internal string LangCode { get; }

        internal bool IgnorePermissions { get; }

        internal FilteringAcrossMultiType FilteringAcrossMultiType { get; }

        public PropertyCriteriaArgs(XmlElement propertyNode, string condition, string value, string langCode, bool ignorePermissions)
        {
            PropertyNode = propertyNode;
            Condition = condition;
            Value = value;
            LangCode = langCode;
            IgnorePermissions = ignorePermissions;
        }

        /// <summary>
        /// Delegates to the five-argument constructor and then sets the filtering setting; the
        /// shorter constructor leaves FilteringAcrossMultiType unset.
        /// </summary>
        public PropertyCriteriaArgs(XmlElement propertyNode, string condition, string value,
            string langCode, bool ignorePermissions, FilteringAcrossMultiType filteringAcrossMultiType)
            : this(propertyNode, condition, value, langCode, ignorePermissions)
        {
            FilteringAcrossMultiType = filteringAcrossMultiType;
        }
    }
}
