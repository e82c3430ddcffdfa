/*
 * Parses one slash-separated token of a discovery path into a chain member: its item type, the
 * property linking it toward the root and the property linking it toward the indexed type. The
 * first token must be "@root" and the last "@IndexedType"; any tokens between them name item types
 * looked up in the cache. Missing link properties get defaults, and each remaining one is checked
 * to exist on the member's type. ParsedDiscoveryPath uses TableAlias, GetJoinString and ToString
 * of successive members to build SQL and its readable path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class ParsedDiscoveryPathMember
    {
        public const string ReservedRoot = "@root";
        public const string ReservedIndexed = "@IndexedType";
        public const char Separator = '/';
        public const string WrongSeparator = "\\";
        public const string RootTableAlias = "RT";
        public const string IndexedTableAlias = "IT";

        internal const string RootTableName = "ROOT_TABLE";

        private const string PropertyId = "id";
        private const string PropertySourceId = "source_id";
        private const string PropertyRelatedId = "related_id";

        private const string RegexPropertyName = @"([a-zA-Z_][a-zA-Z0-9_]*){1,32}";
        private const string RegexItemTypeName = @"([a-zA-Z][a-zA-Z0-9_ ]*){1,30}";
        private const string TableAliasTemplate = "T{0}";

        private static readonly Dictionary<ChainMemberPosition, string> RegexPatterns = new Dictionary<ChainMemberPosition, string>
        {
            [ChainMemberPosition.Start] = $@"(?<type>@{RegexItemTypeName}){{1}}(?<property>\({RegexPropertyName}\))?",
            [ChainMemberPosition.Middle] = $@"(?<to_root_property>\({RegexPropertyName}\))?(?<type>{RegexItemTypeName}){{1}}(?<to_indexed_property>\({RegexPropertyName}\))?",
            [ChainMemberPosition.End] = $@"(?<property>\({RegexPropertyName}\))?(?<type>@{RegexItemTypeName}){{1}}"
        };
        /// <summary>
        /// Index of the token in the path; only middle members use it, in their table alias.
        /// </summary>
        private readonly int _positionNumber;

        public ChainMemberPosition Position { get; }
        public ItemTypeInfo ItemType { get; }
        public string ToRootProperty { get; }
        public string ToIndexedProperty { get; }
        /// <summary>
        /// True for a middle member whose two link properties differ, which includes the default
        /// source_id and related_id pair.
        /// </summary>
        public bool IsTrackingRelationship => Position == ChainMemberPosition.Middle && ToRootProperty != ToIndexedProperty;

        /// <summary>
        /// Start is "RT" and End "IT"; a middle member at index 2 gets "T2", and since each index
        /// occurs once in a path the aliases do not collide.
        /// </summary>
        public string TableAlias
        {
            get
            {
                string result;

                if (Position == ChainMemberPosition.Start)
                {
                    result = RootTableAlias;
                }
                else if (Position == ChainMemberPosition.End)
                {
                    result = IndexedTableAlias;
                }
                else
                {
                    result = string.Format(CultureInfo.InvariantCulture, TableAliasTemplate, _positionNumber.ToString(CultureInfo.InvariantCulture));
                }

                return result;
            }
        }

        private ParsedDiscoveryPathMember(string token, ChainMemberPosition position, int positionNumber, ItemTypeInfo rootType, ItemTypeInfo indexedType, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
        {
            // A token with no match falls to the else branch and throws
            // DiscoveryPathParsingException naming its position.
            Match m = Regex.Match(token, RegexPatterns[position]);

            if (m.Success)
            {
                _positionNumber = positionNumber;
                Position = position;

                switch (position)
                {
                    case ChainMemberPosition.Start:
                        // The comparison is ordinal and case-sensitive, so "@Root" is rejected.
                        if (m.Groups["type"].Value != ReservedRoot)
                        {
                            throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "Config must begin with \"{0}\" word!", ReservedRoot));
                        }

                        ItemType = rootType;
                        ToRootProperty = null;
                        ToIndexedProperty = m.Groups["property"].Value;
                        break;
                    case ChainMemberPosition.Middle:
                        // Middle types come from the item type cache by name, while Start and End
                        // take the root and indexed types passed in.
                        ItemType = cacheItemType.GetItemType(CriteriaType.Name, m.Groups["type"].Value);
                        ToRootProperty = m.Groups["to_root_property"].Value;
                        ToIndexedProperty = m.Groups["to_indexed_property"].Value;
                        break;
                    case ChainMemberPosition.End:
                        if (m.Groups["type"].Value != ReservedIndexed)
                        {
                            throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "Config must end with \"{0}\" word!", ReservedIndexed));
                        }

                        ItemType = indexedType;
                        ToRootProperty = m.Groups["property"].Value;
                        ToIndexedProperty = null;
                        break;
                }

                // Defaults: a middle member links back through source_id and forward through
                // related_id, End links back by id and Start forward by id. Example:
                // "@root/Rel/@IndexedType" resolves to Start id, Rel source_id and related_id, End
                // id.
                if (string.IsNullOrEmpty(ToRootProperty))
                {
                    if (position == ChainMemberPosition.Middle)
                    {
                        ToRootProperty = PropertySourceId;
                    }
                    else if (position == ChainMemberPosition.End)
                    {
                        ToRootProperty = PropertyId;
                    }
                }

                if (string.IsNullOrEmpty(ToIndexedProperty))
                {
                    if (position == ChainMemberPosition.Middle)
                    {
                        ToIndexedProperty = PropertyRelatedId;
                    }
                    else if (position == ChainMemberPosition.Start)
                    {
                        ToIndexedProperty = PropertyId;
                    }
                }

                // The regex groups include the parentheses, so they are stripped here; defaults
                // have none and pass through unchanged.
                if (!string.IsNullOrEmpty(ToRootProperty))
                {
                    ToRootProperty = ToRootProperty.Trim('(', ')');
                }

                if (!string.IsNullOrEmpty(ToIndexedProperty))
                {
                    ToIndexedProperty = ToIndexedProperty.Trim('(', ')');
                }

                // Start has no root-side property and End no indexed-side one, so each side is
                // checked only where it exists; a property missing from the type's cached
                // properties throws.
                if (position != ChainMemberPosition.Start)
                {
                    if (ItemType.GetProperty(cacheProperties, ToRootProperty) == null)
                    {
                        throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "Itemtype \"{0}\" doesn't contain \"{1}\" property!", ItemType.Name, ToRootProperty));
                    }
                }

                if (position != ChainMemberPosition.End)
                {
                    if (ItemType.GetProperty(cacheProperties, ToIndexedProperty) == null)
                    {
                        throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "Itemtype \"{0}\" doesn't contain \"{1}\" property!", ItemType.Name, ToIndexedProperty));
                    }
                }
            }
            else
            {
                throw new DiscoveryPathParsingException(string.Format(CultureInfo.InvariantCulture, "Invalid {0} token: {1}!", position, token));
            }
        }

        public static List<ParsedDiscoveryPathMember> Parse(ItemTypeInfo rootType, ItemTypeInfo indexedType, string discoveryPath, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
        {
            if (rootType == null)
            {
                throw new ArgumentNullException(nameof(rootType));
            }

            if (indexedType == null)
            {
                throw new ArgumentNullException(nameof(indexedType));
            }

            // An empty string also throws ArgumentNullException here, not ArgumentException.
            if (string.IsNullOrEmpty(discoveryPath))
            {
                throw new ArgumentNullException(nameof(discoveryPath));
            }

            if (discoveryPath.Contains(WrongSeparator))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Discovery path cannot contain \"{0}\" symbols, use \"{1}\" instead.", WrongSeparator, Separator), nameof(discoveryPath));
            }

            List<ParsedDiscoveryPathMember> chain = new List<ParsedDiscoveryPathMember>();
            string[] parts = discoveryPath.Split(Separator);

            // Two parts give only Start and End, so "@root/@IndexedType" joins the indexed table
            // straight to the root table.
            if (parts.Length > 1)
            {
                for (int no = 0; no < parts.Length; no++)
                {
                    ChainMemberPosition position = no == 0 ? ChainMemberPosition.Start :
                        no == parts.Length - 1 ? ChainMemberPosition.End : ChainMemberPosition.Middle;
                    chain.Add(new ParsedDiscoveryPathMember(parts[no], position, no,
                        rootType, indexedType,
                        cacheItemType, cacheProperties));
                }
            }
            else
            {
                if (parts[0] != ReservedRoot)
                {
                    throw new DiscoveryPathParsingException(
                        string.Format(CultureInfo.InvariantCulture, "If DiscoveryPath contains only one part it must be \"{0}\".", ReservedRoot));
                }
                else if (rootType != indexedType)
                {
                    throw new DiscoveryPathParsingException(
                        string.Format(CultureInfo.InvariantCulture, "If DiscoveryPath == \"{0}\" then RootType should be equal to IndexedType.", ReservedRoot));
                }
            }

            return chain;
        }

        /// <summary>
        /// Renders "(ToRootProperty)TypeName(ToIndexedProperty)", leaving out each empty property
        /// part; a default middle member "Rel" renders as "(source_id)Rel(related_id)".
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(ToRootProperty))
            {
                result += $"({ToRootProperty})";
            }

            result += ItemType.Name;

            if (!string.IsNullOrEmpty(ToIndexedProperty))
            {
                result += $"({ToIndexedProperty})";
            }

            return result;
        }

        /// <summary>
        /// Joins this member's table to the previous member's by matching this member's
        /// ToRootProperty against the previous ToIndexedProperty, with column names passed through
        /// database.GetTableName. Example for Rel at index 1 after Start: "INNER JOIN &lt;Rel
        /// table&gt; T1 ON T1.&lt;source_id&gt; = RT.&lt;id&gt;".
        /// </summary>
        internal string GetJoinString(IInnovatorDatabase database, ParsedDiscoveryPathMember previous)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "      INNER JOIN {0} {1} ON {1}.{2} = {3}.{4}",
                database.GetTableName(ItemType),
                TableAlias,
                database.GetTableName(ToRootProperty),
                previous.TableAlias,
                database.GetTableName(previous.ToIndexedProperty));
        }

        /// <summary>
        /// True only for a middle member whose link properties are exactly "source_id" and
        /// "related_id" (case-sensitive), whether written out or defaulted.
        /// </summary>
        public bool IsMiddleRelationship()
        {
            if (Position == ChainMemberPosition.Middle && ToRootProperty == PropertySourceId && ToIndexedProperty == PropertyRelatedId)
            {
                return true;
            }

            return false;
        }

        public enum ChainMemberPosition
        {
            Start,
            Middle,
            End
        }
    }
}
