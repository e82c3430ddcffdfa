/*
 * Turns a query's select and config_path attribute values into structured selections.
 * GetPropsToSelect first narrows a pipe-separated select to the segment that belongs to the root
 * item, using GetRootSelectValueFromConfigPath. It then tokenizes that segment with ParseSelect
 * and expands the "*" and "xp-*" wildcards against the item type's properties. It also converts
 * each entry's bracketed function text into SelectFunctions flags. GetRelshipsFromConfigPath walks
 * the same pipe-separated config path and pairs each relationship item type whose source matches
 * with its select segment and alias; all members are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class ConfigPathRoutines
    {
        /// <summary>
        /// Picks the root item's select text. Both values are split on '|', and only when they have
        /// the same number of segments is the select segment at the position of a "." config path
        /// entry taken; a later "." overrides an earlier one. For example, config path "Part|."
        /// with select "id|name,owner/x" takes "name,owner/x", and dropping everything after the
        /// first '/' gives "name,owner". With no match the whole select is kept and is only cut at
        /// its first '/', so "a|b/c" becomes "a|b".
        /// </summary>
        internal static string GetRootSelectValueFromConfigPath(string selectAttributeValue,
            string configPathAttributeValue)
        {
            if (string.IsNullOrEmpty(selectAttributeValue))
            {
                return selectAttributeValue;
            }

            if (!string.IsNullOrEmpty(configPathAttributeValue))
            {
                var configPathArray = configPathAttributeValue.Split('|');
                var selectArray = selectAttributeValue.Split('|');
                if (configPathArray.Length == selectArray.Length)
                {
                    for (int i = 0; i < configPathArray.Length; i++)
                    {
                        if (string.Equals(configPathArray[i].Trim(), ".", StringComparison.Ordinal))
                        {
                            selectAttributeValue = selectArray[i];
                        }
                    }
                }
            }

            return selectAttributeValue.Split('/', 2)[0];
        }

        /// <summary>
        /// Builds the list of properties to return for itemType and returns an empty list when the
        /// narrowed select is empty. Entries are gathered into parsedSelectFull keyed by property
        /// name, so the first entry for a name wins, whether it came from an explicit name or from
        /// a wildcard expansion.
        /// </summary>
        internal static IList<SubSelect> GetPropsToSelect(
            ItemTypeInfo itemType,
            string selectAttributeValue,
            string configPathAttributeValue,
            bool excludeStdProps,
            IXProperties xProperties,
            ICacheProperties cacheProperties)
        {
            bool emptySelect = string.IsNullOrEmpty(selectAttributeValue);
            selectAttributeValue = GetRootSelectValueFromConfigPath(selectAttributeValue, configPathAttributeValue);

            // For the Property item type, a select that names data_source but not data_type gets
            // ",data_type" appended, so data_type comes back with data_source. Both checks are
            // plain substring searches, so any name that contains these texts counts.
            if (string.Equals(itemType.Name, "Property", StringComparison.Ordinal) &&
                !emptySelect &&
                selectAttributeValue.IndexOf("data_source", StringComparison.Ordinal) > -1 &&
                selectAttributeValue.IndexOf("data_type", StringComparison.Ordinal) == -1)
            {
                selectAttributeValue = selectAttributeValue + ",data_type";
            }

            var props = new List<SubSelect>();
            if (!string.IsNullOrEmpty(selectAttributeValue))
            {
                // A '#' anywhere rejects the whole select with ArgumentException instead of
                // dropping a single entry.
                if (selectAttributeValue.IndexOf("#", StringComparison.Ordinal) > -1)
                {
                    throw new ArgumentException("# symbol is not allowed in select attribute.");
                }

                var parsedSelect = ParseSelect(selectAttributeValue);
                var parsedSelectFull = new Dictionary<string, ParsedSelectEntry>();

                foreach (var p in parsedSelect)
                {
                    switch (p.Key)
                    {
                        // xp-* expands to every allowed extended property of the item type that is
                        // not a translation and not already listed; each copy carries the
                        // wildcard's functions and its sub-select.
                        case "xp-*":
                            foreach (PropertyInfo prop in xProperties.GetAllowedXProperties(itemType.Id, true))
                            {
                                if (!parsedSelectFull.ContainsKey(prop.Name) &&
                                    !prop.IsTranslation)
                                {
                                    parsedSelectFull.Add(prop.Name, new ParsedSelectEntry(prop.Name, p.Value.Functions, p.Value.SubSelect));
                                }
                            }
                            break;
                        // * expands to the item type's own properties that pass
                        // DoIncludePropToSelectList (which receives excludeStdProps) and are not
                        // translations; unlike xp-*, only the functions are carried over and the
                        // sub-select is dropped.
                        case "*":
                            foreach (PropertyInfo prop in itemType.GetProperties(cacheProperties))
                            {
                                if (prop.DoIncludePropToSelectList(excludeStdProps, cacheProperties) &&
                                    !parsedSelectFull.ContainsKey(prop.Name) &&
                                    !prop.IsTranslation)
                                {
                                    parsedSelectFull.Add(prop.Name, new ParsedSelectEntry(prop.Name, p.Value.Functions, string.Empty));
                                }
                            }
                            break;
                        // An explicit name is kept only if no earlier entry has that name,
                        // including one added by a preceding wildcard.
                        default:
                            if (!parsedSelectFull.ContainsKey(p.Key))
                            {
                                parsedSelectFull.Add(p.Key, p.Value);
                            }
                            break;
                    }
                }

                // Only keys that start with "xp-" trigger the extra ProcessPropsToSelect pass over
                // the finished list; the "xp-*" wildcard key itself never reaches
                // parsedSelectFull.
                bool hasXProps = false;
                foreach (var p in parsedSelectFull)
                {
                    if (!hasXProps && p.Key.StartsWith("xp-", StringComparison.Ordinal))
                    {
                        hasXProps = true;
                    }

                    // GetSelectFunctions runs once per entry and throws NotSupportedException on
                    // an unknown function, which aborts the whole call.
                    props.Add(new SubSelect(p.Key, p.Value.SubSelect) { Functions = GetSelectFunctions(p.Value.Functions) });
                }

                if (hasXProps)
                {
                    xProperties.ProcessPropsToSelect(props, itemType);
                }
            }

            return props;
        }

        /// <summary>
        /// Converts the text found inside an entry's first-level square brackets into flags. The
        /// text is split on ','; "is_not_null()" in any letter case adds IsNotNull, and an empty
        /// piece adds AnyValue. So "" (no brackets, or "[]") gives AnyValue, and "is_not_null(),"
        /// gives IsNotNull|AnyValue. Any other piece throws, and spaces never arrive here because
        /// ParseSelect drops them.
        /// </summary>
        private static SelectFunctions GetSelectFunctions(string functions)
        {
            var result = SelectFunctions.NotDefined;
            foreach (var fn in functions.Split(','))
            {
                switch (fn.ToUpperInvariant())
                {
                    case "IS_NOT_NULL()":
                        result = result | SelectFunctions.IsNotNull;
                        break;
                    case "": //empty brackets == []
                        result = result | SelectFunctions.AnyValue;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            if (result == SelectFunctions.NotDefined)
            {
                result = SelectFunctions.AnyValue;
            }

            return result;
        }

        /// <summary>
        /// Tokenizes a select string character by character into entries made of a name, functions
        /// and a sub-select. concatHandler is the buffer that receives ordinary characters: it
        /// starts on propName, switches to functions after the first '[', to subSelect after the
        /// first '(' outside brackets, and to unexpected after the matching ')'. openBracketsCnt
        /// tracks depth, so commas and brackets inside nested parts are copied rather than acted
        /// on. For example, "id, name[is_not_null()], owned_by_id(keyed_name, id)" yields id; name
        /// with functions "is_not_null()"; and owned_by_id with sub-select "keyed_name,id".
        /// </summary>
        internal static Dictionary<string, ParsedSelectEntry> ParseSelect(string selectAttributeValue)
        {
            int openBracketsCnt = 0;
            var propName = string.Empty;
            var functions = string.Empty;
            var subSelect = string.Empty;
            var unexpected = string.Empty;
            var result = new Dictionary<string, ParsedSelectEntry>();

            // This flag is set once the bracket part is closed or skipped; after that, '[' and ']'
            // are plain characters and only parentheses change the depth.
            bool isFunctionsCompleted = false;
            var concatHandler = new Action<char>(c => propName += c);
            // Clears every buffer and the depth, and points the handler back at propName, ready
            // for the next entry.
            var reset = new Action(() =>
            {
                propName = string.Empty;
                functions = string.Empty;
                subSelect = string.Empty;
                unexpected = string.Empty;
                isFunctionsCompleted = false;
                openBracketsCnt = 0;
                concatHandler = c => propName += c;
            });

            foreach (var c in selectAttributeValue)
            {
                switch (c)
                {
                    // Spaces are dropped everywhere, including inside sub-selects and function
                    // text.
                    case ' ':
                        continue;
                    case '[':
                        // Depth is counted only while the bracket part is still open, and the
                        // outer '[' itself is not stored.
                        if (!isFunctionsCompleted && ++openBracketsCnt == 1)
                        {
                            concatHandler = c => functions += c;
                            continue;
                        }
                        concatHandler(c);
                        break;
                    case ']':
                        if (!isFunctionsCompleted && --openBracketsCnt == 0)
                        {
                            isFunctionsCompleted = true;
                            continue;
                        }
                        concatHandler(c);
                        break;
                    // A '(' met at depth 0 with no brackets yet closes the chance of a bracket
                    // part. A '(' inside brackets is copied into functions, because the &&
                    // short-circuits before the increment.
                    case '(':
                        if (!isFunctionsCompleted && openBracketsCnt == 0)
                        {
                            isFunctionsCompleted = true;
                        }
                        if (isFunctionsCompleted && ++openBracketsCnt == 1)
                        {
                            concatHandler = c => subSelect += c;
                            continue;
                        }
                        concatHandler(c);
                        break;
                    // The ')' that returns depth to 0 sends any further characters to unexpected,
                    // and that discards the entry: "a(b)c,d" keeps only d.
                    case ')':
                        if (isFunctionsCompleted && --openBracketsCnt == 0)
                        {
                            concatHandler = c => unexpected += c;
                            continue;
                        }
                        concatHandler(c);
                        break;
                    case ',':
                        // Only a comma at depth 0 ends an entry; commas at inner depths stay in
                        // the functions or sub-select text.
                        if (openBracketsCnt == 0) //next prop
                        {
                            if (string.IsNullOrEmpty(unexpected))
                            {
                                AddParsedSelectEntry(propName, functions, subSelect, result);
                            }
                            reset();
                        }
                        else
                        {
                            concatHandler(c);
                        }
                        break;
                    default:
                        concatHandler(c);
                        break;
                }
            }

            // The last entry has no trailing comma, so it is added here, but only when the
            // brackets are balanced; an unclosed "a(b" is dropped without error.
            if (!string.IsNullOrEmpty(propName) && openBracketsCnt == 0 && string.IsNullOrEmpty(unexpected))
            {
                AddParsedSelectEntry(propName, functions, subSelect, result);
            }

            return result;
        }

        /// <summary>
        /// Keeps the first entry for a repeated name and ignores later duplicates.
        /// </summary>
        private static void AddParsedSelectEntry(string propName, string functions, string subSelect, Dictionary<string, ParsedSelectEntry> parsedSelect)
        {
            if (!parsedSelect.ContainsKey(propName))
            {
                parsedSelect.Add(propName, new ParsedSelectEntry(propName, functions, subSelect));
            }
        }
        /// <summary>
        /// Appends one ConfigPathElement to relshipTypes2SelectArr for each config path segment
        /// that names a relationship item type whose source is itemTypeId or unset. Each segment
        /// has the form "ItemType/alias", and "." marks the root item, which never yields an
        /// element. Both strings are split directly, so neither may be null.
        /// </summary>
        internal static void GetRelshipsFromConfigPath(string configPathAttributeValue,
            string selectAttributeValue, ICacheItemType cacheItemType, ICacheRelationshipType cacheRelationshipType, List<ConfigPathElement> relshipTypes2SelectArr,
            string itemTypeId)
        {
            const char itemTypeDelim = '|';
            const char nameSpaceDelim = '/';
            const string self = ".";

            var configPathArray = configPathAttributeValue.Split(itemTypeDelim);
            var selectArray = selectAttributeValue.Split(itemTypeDelim);

            for (int i = 0; i < configPathArray.Length; i++)
            {
                // The split keeps at most two parts, so an alias may itself contain '/'.
                var configPathItemType = configPathArray[i].Split(nameSpaceDelim, 2);
                var attrItemType = configPathItemType[0].Trim();
                var alias = string.Empty;
                var select = string.Empty;
                var selfName = string.Empty;
                if (configPathItemType.Length > 1)
                {
                    alias = configPathItemType[1].Trim();
                }

                ItemTypeInfo itemTypeNd = null;
                if (!attrItemType.Equals(self, StringComparison.Ordinal))
                {
                    itemTypeNd = cacheItemType.GetItemType(CriteriaType.Name, attrItemType);
                }

                // Select segments are paired by position only when both values have the same
                // number of segments and more than one; otherwise select and selfName stay empty.
                // For example, config path ".|Part BOM/bom" with select "id|quantity/q" gives
                // select "quantity" and selfName "q" for Part BOM.
                if (configPathArray.Length == selectArray.Length && configPathArray.Length > 1)
                {
                    var selectItemType = selectArray[i].Split(nameSpaceDelim, 2);
                    // Unlike the alias and selfName, the select part is not trimmed.
                    select = selectItemType[0];
                    if (selectItemType.Length > 1)
                    {
                        selfName = selectItemType[1].Trim();
                    }

                    if (attrItemType.Equals(self, StringComparison.Ordinal))
                    {
                        itemTypeNd = null;
                    }
                }

                // Skips "." segments and any name lookup that returned null.
                if (itemTypeNd != null)
                {
                    var relshipType = cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemTypeNd.Id);
                    // The source id comparison ignores case, and a relationship type with no
                    // source id is accepted for any item type.
                    if (string.Equals(relshipType.SourceId, itemTypeId, StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrEmpty(relshipType.SourceId))
                    {
                        relshipTypes2SelectArr.Add(new ConfigPathElement(attrItemType, select, alias, selfName));
                    }
                }
            }
        }
    }
}
