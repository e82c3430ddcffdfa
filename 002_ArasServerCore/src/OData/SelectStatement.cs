/*
 * Turns the raw $select text into SelectPropertyInfo entries and two flags, and turns the entries
 * back into AML select text. Entries are split on commas at parenthesis depth zero, trimmed, and
 * skipped when empty. GetStringRepresentation rebuilds the text from the parsed entries rather
 * than from RawContent, so spacing and empty entries are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The $select query option: its entries, split on the commas outside parentheses. "*" selects
    /// all properties and "xp-*" all xProperties; both stay entries, as the AML select takes them
    /// too.
    /// </summary>
    internal sealed class SelectStatement : ISelectStatement
    {
        public SelectStatement(string rawContent)
        {
            RawContent = rawContent;
            SelectProperties = new List<ISelectPropertyInfo>();
            // Null text parses like empty text; the single empty piece that gives fails the length
            // filter, so there are no entries and both flags stay false.
            foreach (var entry in SplitOutsideParentheses(rawContent ?? string.Empty, ',').Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                var open = entry.IndexOf('(');
                var name = open < 0 ? entry : entry.Substring(0, open).Trim();
                // Everything after the first '(' counts as parts, with trailing ')' trimmed:
                // "xp-size($value, @permission_id)" gives name xp-size and parts $value and
                // @permission_id, while "xp-size()" gives no parts, so only the value is returned.
                var parts = open < 0
                    ? new List<string>()
                    : entry.Substring(open + 1).TrimEnd(')').Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                SelectProperties.Add(new SelectPropertyInfo(name, parts));
                SelectAllProps |= name == "*";
                SelectAllXProps |= name == "xp-*";
            }
        }

        public ICollection<ISelectPropertyInfo> SelectProperties { get; }

        public string RawContent { get; }

        public bool SelectAllProps { get; }

        public bool SelectAllXProps { get; }

        /// <summary>
        /// The select attribute of AML for these entries.
        /// </summary>
        public string GetStringRepresentation()
        {
            return string.Join(",", SelectProperties.Select(p => p.GetStringRepresentation()));
        }

        private static IEnumerable<string> SplitOutsideParentheses(string text, char separator)
        {
            var depth = 0;
            var current = new StringBuilder();
            foreach (var c in text)
            {
                // A comma separates entries only outside parentheses, so "a,b(c,d)" splits into
                // "a" and "b(c,d)".
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (c == separator && depth == 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            yield return current.ToString();
        }
    }
}
