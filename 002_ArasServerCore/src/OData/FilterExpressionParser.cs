/*
 * Turns the text of $filter into a queue of typed tokens in a single left-to-right scan. A
 * case-insensitive keyword table decides the operators and the words null, true and false. Any
 * other word is classed by whether a '(' follows it or whether it parses as a number. The queue
 * keeps the order of the source, so the consumer dequeues the tokens in the order they were
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Splits the text of a $filter query option into tokens for <see cref="QueryOptions.BuildFilterTree"/>.
    /// </summary>
    internal static class FilterExpressionParser
    {
        /// <summary>
        /// The lookup ignores case, so "EQ" and "eq" are both operators; the token still keeps the
        /// word as it was written.
        /// </summary>
        private static readonly Dictionary<string, FilterTokenType> Keywords = new Dictionary<string, FilterTokenType>(StringComparer.OrdinalIgnoreCase)
        {
            { "and", FilterTokenType.And },
            { "or", FilterTokenType.Or },
            { "not", FilterTokenType.UnaryOperator },
            { "eq", FilterTokenType.BinaryOperator },
            { "ne", FilterTokenType.BinaryOperator },
            { "gt", FilterTokenType.BinaryOperator },
            { "ge", FilterTokenType.BinaryOperator },
            { "lt", FilterTokenType.BinaryOperator },
            { "le", FilterTokenType.BinaryOperator },
            { "null", FilterTokenType.Null },
            { "true", FilterTokenType.Constant },
            { "false", FilterTokenType.Constant },
        };

        /// <summary>
        /// Parentheses become tokens of their own; commas only separate function arguments and
        /// make no token. A string literal in single quotes, with '' standing for one quote,
        /// becomes a constant holding its text without the quotes. A word followed by '(' is a
        /// function name; a keyword is an operator, null, true or false; a number is a constant;
        /// any other word is a property path.
        /// </summary>
        /// <exception cref="ArgumentException">A string literal is not closed.</exception>
        public static Queue<FilterToken> GetExpressionTokens(string expression)
        {
            Queue<FilterToken> tokens = new Queue<FilterToken>();
            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                // Commas are dropped, so the arguments of a function arrive as adjacent tokens; a
                // comma outside a call is ignored in the same way.
                if (char.IsWhiteSpace(c) || c == ',')
                {
                    i++;
                }
                else if (c == '(')
                {
                    tokens.Enqueue(new FilterToken(FilterTokenType.OpenParentheses, "("));
                    i++;
                }
                else if (c == ')')
                {
                    tokens.Enqueue(new FilterToken(FilterTokenType.CloseParentheses, ")"));
                    i++;
                }
                else if (c == '\'')
                {
                    // Example: 'O''Brien' yields O'Brien, because the doubled quote appends one
                    // quote and skips both characters, and the next lone quote closes the literal.
                    StringBuilder literal = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= expression.Length)
                        {
                            // The end of the text came before a closing quote, as in name eq 'abc.
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unterminated string literal in $filter \"{0}\"", expression));
                        }

                        if (expression[i] == '\'')
                        {
                            if (i + 1 < expression.Length && expression[i + 1] == '\'')
                            {
                                literal.Append('\'');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        literal.Append(expression[i]);
                        i++;
                    }

                    // A quoted literal and a bare number both become Constant tokens, so '5' and 5
                    // can no longer be told apart.
                    tokens.Enqueue(new FilterToken(FilterTokenType.Constant, literal.ToString()));
                }
                else
                {
                    int start = i;
                    // A word ends only at whitespace, a parenthesis, a comma or a quote, so a path
                    // such as owner/name stays one word.
                    while (i < expression.Length && !char.IsWhiteSpace(expression[i]) && expression[i] != '(' && expression[i] != ')' && expression[i] != ',' && expression[i] != '\'')
                    {
                        i++;
                    }

                    string word = expression.Substring(start, i - start);
                    // Looking past whitespace lets "startswith (name,'a')" still count as a call;
                    // i does not move, so the '(' is tokenized next.
                    int next = i;
                    while (next < expression.Length && char.IsWhiteSpace(expression[next]))
                    {
                        next++;
                    }

                    // Keywords are checked first, so "not(" is a unary operator rather than a
                    // function, and a property named like a keyword is read as the keyword.
                    if (!Keywords.TryGetValue(word, out FilterTokenType type))
                    {
                        if (next < expression.Length && expression[next] == '(')
                        {
                            type = FilterTokenType.FunctionName;
                        }
                        else if (decimal.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        {
                            type = FilterTokenType.Constant;
                        }
                        else
                        {
                            type = FilterTokenType.PropertyName;
                        }
                    }

                    tokens.Enqueue(new FilterToken(type, word));
                }
            }

            // An empty or all-whitespace expression gives an empty queue.
            return tokens;
        }
    }
}
