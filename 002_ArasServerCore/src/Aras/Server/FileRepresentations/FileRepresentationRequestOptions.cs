/*
 * Holds the criteria for building a representation request: property values keyed by name for the
 * representation, for its type and for its file, plus a flag that starts as true. Each value is a
 * PropertyValue, which pairs a string with a map of attribute names to values.
 */
using System.Collections.Generic;

namespace Aras.Server.FileRepresentations
{
    internal class FileRepresentationRequestOptions
    {
        internal bool IsCriteriaRepresentation { get; set; } = true;
        internal Dictionary<string, PropertyValue> RepresentationProperties { get; } = new Dictionary<string, PropertyValue>();
        internal Dictionary<string, PropertyValue> RepresentationTypeProperties { get; } = new Dictionary<string, PropertyValue>();
        internal Dictionary<string, PropertyValue> RepresentationFileProperties { get; } = new Dictionary<string, PropertyValue>();

        internal class PropertyValue
        {
            internal string Value { get; set; }
            internal Dictionary<string, string> Attributes { get; }

            internal PropertyValue(string value, Dictionary<string, string> attributes)
            {
                Value = value;

                // A null attribute map is replaced by an empty one, so Attributes is never null.
                if (attributes == null)
                {
                    Attributes = new Dictionary<string, string>();
                }
                else
                {
                    Attributes = attributes;
                }
            }

            internal PropertyValue(string value) : this(value, null)
            {
            }

            /// <summary>
            /// Lets callers store a plain string, as in RepresentationProperties["name"] = "x",
            /// which becomes a PropertyValue with no attributes.
            /// </summary>
            public static implicit operator PropertyValue(string value)
                => new PropertyValue(value);
        }
    }
}
