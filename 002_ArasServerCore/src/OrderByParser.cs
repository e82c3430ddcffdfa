/*
 * Turns an order-by string into a tree of sort segments, where a property followed by a
 * parenthesised list gets that list as nested segments. Characters are read one by one into
 * lexemes split on spaces, and a comma or parenthesis closes the pending segment, whose first
 * lexeme gives the property name and second the order. A stack remembers the enclosing level while
 * inside parentheses. For example "a desc, b(c, d)" gives a with order DESC and b with nested c
 * and d.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    internal static class OrderByParser
    {
        public static IEnumerable<OrderBySegment> Parse(string orderBy)
        {
            var resultList = new List<OrderBySegment>();
            IList<OrderBySegment> currentLevelSegmentsCollection = resultList;
            var upperLevelsSegmentsCollections = new Stack<IList<OrderBySegment>>();
            var currentSegmentLexemes = new List<string>();
            var currentLexeme = new List<char>();

            void processLexeme()
            {
                if (currentLexeme.Any())
                {
                    currentSegmentLexemes.Add(string.Join(string.Empty, currentLexeme));
                    currentLexeme.Clear();
                }
            }

            void processCurrentSegmentLexemes()
            {
                processLexeme();
                if (currentSegmentLexemes.Count > 0)
                {
                    // Only the text after the first dot is kept, so "t.name" becomes name and
                    // "a.b.c" becomes b; the order lexeme is uppercased, lexemes after the second
                    // are ignored, and a missing order becomes empty.
                    var newSegment = new OrderBySegment
                    {
                        PropertyName = currentSegmentLexemes[0].Contains('.') ? currentSegmentLexemes[0].Split('.')[1] : currentSegmentLexemes[0],
                        Order = currentSegmentLexemes.Count > 1 ? currentSegmentLexemes[1].ToUpperInvariant() : string.Empty,
                        InternalSegments = new List<OrderBySegment>()
                    };
                    currentLevelSegmentsCollection.Add(newSegment);
                    currentSegmentLexemes.Clear();
                }
            }

            var isCurrentSegmentInternal = false;
            foreach (char c in orderBy)
            {
                switch (c)
                {
                    // Asterisks and plus signs are dropped wherever they appear, even inside a
                    // name.
                    case '*':
                    case '+':
                        continue;
                    case ' ':
                        processLexeme();
                        continue;
                    case ',':
                        processLexeme();
                        // Text following a closing parenthesis, as in "a(b) x, c", discards the
                        // last segment at this level (here a) together with that text.
                        if (isCurrentSegmentInternal && currentSegmentLexemes.Any())
                        {
                            currentLevelSegmentsCollection.Remove(currentLevelSegmentsCollection.Last());
                            currentSegmentLexemes.Clear();
                        }

                        processCurrentSegmentLexemes();
                        isCurrentSegmentInternal = false;
                        continue;
                    case '(':
                        upperLevelsSegmentsCollections.Push(currentLevelSegmentsCollection);
                        processLexeme();
                        if (isCurrentSegmentInternal)
                        {
                            currentLevelSegmentsCollection.Remove(currentLevelSegmentsCollection.Last());
                            currentSegmentLexemes.Clear();
                        }

                        // A group opens under the pending segment only when that segment is a lone
                        // property name; after "a desc(" nothing is added, and the group's entries
                        // stay at the outer level until the closing parenthesis removes one.
                        if (currentSegmentLexemes.Count == 1)
                        {
                            processCurrentSegmentLexemes();
                            currentLevelSegmentsCollection = currentLevelSegmentsCollection.Last().InternalSegments;
                        }

                        currentSegmentLexemes.Clear();
                        isCurrentSegmentInternal = false;
                        continue;
                    case ')':
                        processLexeme();
                        bool removed = false;
                        if (isCurrentSegmentInternal && currentSegmentLexemes.Any())
                        {
                            currentLevelSegmentsCollection.Remove(currentLevelSegmentsCollection.Last());
                            removed = true;
                            currentSegmentLexemes.Clear();
                        }

                        isCurrentSegmentInternal = true;
                        processCurrentSegmentLexemes();
                        if (upperLevelsSegmentsCollections.Any())
                        {
                            var tempCollection = upperLevelsSegmentsCollections.Pop();
                            // Popping back to the same collection means no segment opened this
                            // group, so the last entry added, the group's final item, is removed;
                            // "(b)" thus yields nothing.
                            if (ReferenceEquals(tempCollection, currentLevelSegmentsCollection) && !removed)
                            {
                                currentLevelSegmentsCollection.Remove(currentLevelSegmentsCollection.Last());
                                removed = true;
                            }

                            currentLevelSegmentsCollection = tempCollection;
                        }
                        else if(!removed)
                        {
                            currentLevelSegmentsCollection.Remove(currentLevelSegmentsCollection.Last());
                        }

                        continue;
                }
                currentLexeme.Add(c);
            }

            // An unclosed group drops the last top-level segment and any pending text, so "a(b"
            // yields nothing.
            if (upperLevelsSegmentsCollections.Any())
            {
                resultList.Remove(resultList.Last());
            }
            else
            {
                processCurrentSegmentLexemes();
            }

            return resultList;
        }
    }
}
