/*
 * Parses an OData query string into a set of options, validating names and values as it goes.
 * Parse walks each key once, accepts only names in SupportedQueryOptions, and fills defaults
 * afterwards so that Select and Expand are never null. $expand recurses: GetExpandOptions splits
 * the value into top-level paths with their parenthesised text, SplitExpandCondition turns that
 * text into a key/value collection, and Parse runs again on it, so nested options are validated
 * like top-level ones. $filter tokens come from FilterExpressionParser, and BuildFilterTree folds
 * them into a node tree, with ProcessFilterTreeFunctionNode consuming function calls.
 */
using Aras.Server.Core.OData;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.OData
{
    internal struct QueryOptions : IQueryOptions
    {
        private bool _count;
        public bool Count
        {
            readonly get => _count;
            private set => _count = value;
        }

        private IDictionary<string, IQueryOptions> _expand;
        public IDictionary<string, IQueryOptions> Expand
        {
            readonly get => _expand;
            private set => _expand = value;
        }

        private IFilterTreeNode _filter;
        public IFilterTreeNode Filter
        {
            readonly get => _filter;
            private set => _filter = value;
        }

        private ISelectStatement _select;
        public ISelectStatement Select
        {
            readonly get => _select;
            set => _select = value;
        }

        /// <summary>
        /// Cache for ExpandAll, null until the first read.
        /// </summary>
        private bool? _expandAll;
        public bool ExpandAll
        {
            // The getter stores its result in _expandAll, so it is not marked readonly like the
            // others, and the result is true only for a literal * key in Expand. Because this is a
            // struct, the cache lives in whichever copy or boxed instance the getter runs on.
            get => _expandAll ?? (_expandAll = Expand.Keys.Contains("*")).Value;
        }

        private Segment _id;
        public Segment ID
        {
            readonly get => _id;
            private set => _id = value;
        }

        private string _language;
        public string Language
        {
            readonly get => _language;
            private set => _language = value;
        }

        private string _orderBy;
        public string OrderBy
        {
            readonly get => _orderBy;
            private set => _orderBy = value;
        }

        private int _skip;
        public int Skip
        {
            readonly get => _skip;
            private set => _skip = value;
        }

        private SkipToken? _skipToken;
        public SkipToken? SkipToken
        {
            readonly get => _skipToken;
            private set => _skipToken = value;
        }

        private int _top;
        public int Top
        {
            readonly get => _top;
            private set => _top = value;
        }

        private NameValueCollection _rawQueryOptionsCollection;
        public NameValueCollection RawQueryOptionsCollection
        {
            readonly get => _rawQueryOptionsCollection;
            private set => _rawQueryOptionsCollection = value;
        }

        internal static QueryOptions Parse(NameValueCollection queryOptions)
        {
            // -1 marks $top and $skip as absent, since any value actually given must be 0 or more.
            QueryOptions result = new QueryOptions
            {
                ID = null,
                Top = -1,
                Skip = -1,
                RawQueryOptionsCollection = queryOptions
            };

            // Iterates distinct keys, and the NameValueCollection indexer joins repeated values
            // with commas, so $top=1&$top=2 reads as 1,2 and fails the number check.
            foreach (string queryOption in queryOptions)
            {
                // A null or empty key, as a value given without a name produces, is rejected, and
                // the message shows that value.
                if (string.IsNullOrEmpty(queryOption))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value of \"{0}\" query option(s)", queryOptions[queryOption]));
                }

                // Names compare ignoring case. $format passes this check but has no branch below,
                // because ODataRules reads it from the raw collection.
                if (!SupportedQueryOptions.Contains(queryOption, StringComparer.OrdinalIgnoreCase))
                {
                    throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Query option \"{0}\" not implemented", queryOption));
                }

                if (queryOption.Equals("$count", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // bool.Parse accepts only true or false in any letter case, so 1 or yes
                        // ends in the catch.
                        result.Count = bool.Parse(queryOptions[queryOption]);
                    }
                    catch (FormatException)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value \"{0}\" for \"$count\" query option", queryOptions[queryOption]));
                    }
                }
                else if (queryOption.Equals("$select", StringComparison.OrdinalIgnoreCase))
                {
                    result.Select = new SelectStatement(queryOptions[queryOption]);
                }
                else if (queryOption.Equals("$expand", StringComparison.OrdinalIgnoreCase))
                {
                    result.Expand = ParseExpand(queryOptions[queryOption]);
                }
                else if (queryOption.Equals("$top", StringComparison.OrdinalIgnoreCase))
                {
                    // A negative or non-integer value such as -1 or 5a is rejected, which keeps -1
                    // free as the absent marker.
                    if (int.TryParse(queryOptions[queryOption], out int top) && top >= 0)
                    {
                        result.Top = top;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value \"{0}\" for {1} query option", queryOptions[queryOption], queryOption));
                    }
                }
                else if (queryOption.Equals("$skip", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(queryOptions[queryOption], out int skip) && skip >= 0)
                    {
                        result.Skip = skip;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid value \"{0}\" for {1} query option", queryOptions[queryOption], queryOption));
                    }
                }
                else if (queryOption.Equals("$orderby", StringComparison.OrdinalIgnoreCase))
                {
                    result.OrderBy = queryOptions[queryOption];
                }
                else if (queryOption.Equals("$filter", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw text is tokenized first, and the whole queue is then consumed into a
                    // single tree.
                    Queue<FilterToken> tokens = FilterExpressionParser.GetExpressionTokens(queryOptions[queryOption]);
                    result.Filter = BuildFilterTree(tokens);
                }
                else if (queryOption.Equals("lang", StringComparison.OrdinalIgnoreCase))
                {
                    result.Language = queryOptions[queryOption];
                }
                else if (queryOption.Equals("$skiptoken", StringComparison.OrdinalIgnoreCase))
                {
                    result.SkipToken = new SkipToken(queryOptions[queryOption]);
                }
                else if (queryOption.Equals("$id", StringComparison.OrdinalIgnoreCase))
                {
                    // $id is read as an item-type path segment and must yield both a name and a
                    // key value.
                    Segment segment = new Segment(queryOptions[queryOption], SegmentType.ItemType);
                    if (string.IsNullOrEmpty(segment.SegmentName) || string.IsNullOrEmpty(segment.KeyValue))
                    {
                        throw new ArgumentException("Invalid format of $id query option");
                    }

                    result.ID = segment;
                }
            }

            // These defaults make Select and Expand non-null for callers and for ExpandAll, which
            // reads Expand.Keys.
            if (result.Select == null)
            {
                result.Select = new SelectStatement(string.Empty);
            }

            if (result.Expand == null)
            {
                result.Expand = new Dictionary<string, IQueryOptions>();
            }

            return result;
        }

        /// <summary>
        /// Maps each expanded path to a full QueryOptions parsed from its parenthesised options. A
        /// path without options gets an empty collection and so the defaults: Top and Skip -1,
        /// empty Select and Expand. A repeated path keeps its last options. For example,
        /// Owner($select=name;$top=1),Files gives Owner with Select name and Top 1, and Files with
        /// the defaults.
        /// </summary>
        internal static IDictionary<string, IQueryOptions> ParseExpand(string expandCondition)
        {
            IDictionary<string, IQueryOptions> expandDictionary = new Dictionary<string, IQueryOptions>();
            foreach ((string path, string expandStatement) in GetExpandOptions(expandCondition))
            {
                NameValueCollection statementOptions = expandStatement == null
                    ? new NameValueCollection()
                    : SplitExpandCondition(expandStatement);
                expandDictionary[path] = Parse(statementOptions);
            }

            return expandDictionary;
        }

        /// <summary>
        /// Scans once, tracking parenthesis depth, and ends a statement at a comma at depth 0 or at
        /// the last character, which is included. The path is the trimmed text before the first
        /// '(', and the options are the text between that '(' and the last ')', so nested
        /// parentheses stay inside for the recursive parse. A($expand=B($select=c)),D yields (A,
        /// $expand=B($select=c)) and then (D, null). As an iterator it runs only while the caller
        /// enumerates, and an empty string yields nothing.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<(string path, string statement)> GetExpandOptions(string expandCondition)
        {
            int enclosingLevel = 0;
            int startOfStatement = 0;
            for (int i = 0; i < expandCondition.Length; i++)
            {
                if (expandCondition[i] == '(')
                {
                    enclosingLevel++;
                }
                else
                {
                    if (expandCondition[i] == ')')
                    {
                        enclosingLevel--;
                    }

                    if ((enclosingLevel == 0 && expandCondition[i] == ',') || i == expandCondition.Length - 1)
                    {
                        string statement = i == expandCondition.Length - 1 ? expandCondition[startOfStatement..] : expandCondition[startOfStatement..i];
                        string path = statement.IndexOf('(') != -1 ? statement[..statement.IndexOf('(')].Trim() : statement.Trim();
                        if (statement.IndexOf('(') != -1)
                        {
                            string content = statement[(statement.IndexOf('(') + 1)..statement.LastIndexOf(')')];
                            yield return (path, content);
                        }
                        else
                        {
                            yield return (path, null);
                        }
                        // The next statement starts just after the splitting comma.
                        startOfStatement = i + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Splits on semicolons at depth 0, so $select=a;$expand=B($top=1;$skip=2) gives two
        /// options and keeps the inner semicolon. Each option is cut at its first '=' only, so any
        /// later '=' stays in the value; the name is trimmed and the value is not. An option
        /// without '=', or unbalanced parentheses, throws ArgumentException.
        /// </summary>
        internal static NameValueCollection SplitExpandCondition(string expandCondition)
        {
            NameValueCollection result = new NameValueCollection();
            int enclosingLevel = 0;
            int lastOptionSplitted = 0;
            for (int i = 0; i < expandCondition.Length; i++)
            {
                if (expandCondition[i] == '(')
                {
                    enclosingLevel++;
                }
                else
                {
                    if (expandCondition[i] == ')')
                    {
                        enclosingLevel--;
                    }

                    if ((enclosingLevel == 0 && expandCondition[i] == ';') || i == expandCondition.Length - 1)
                    {
                        string optionString = i == expandCondition.Length - 1 ? expandCondition[lastOptionSplitted..] : expandCondition[lastOptionSplitted..i];
                        string[] option = optionString.Split('=', 2);
                        if (option.Length < 2)
                        {
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid expand statement near \"{0}\"", optionString));
                        }

                        result.Add(option[0].Trim(), option[1]);
                        lastOptionSplitted = i + 1;
                    }
                }
            }

            // A nonzero depth after the scan means a parenthesis was left unmatched.
            if (enclosingLevel != 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid expand statement near \"{0}\"", expandCondition));
            }

            return result;
        }

        /// <summary>
        /// Consumes tokens from the queue it is given, which recursive calls share, and returns the
        /// root node, or null for an empty queue. Each operand is built as a branch and then
        /// attached in one of three ways: it becomes the tree when the tree is empty, it fills a
        /// pending unary node, or it becomes the missing Right of a binary node.
        /// </summary>
        internal static IFilterTreeNode BuildFilterTree(Queue<FilterToken> tokens)
        {
            IFilterTreeNode tree = null;
            UnaryOperationNode lastUnaryOperation = null;
            while (tokens.Count > 0)
            {
                IFilterTreeNode branch = null;
                switch (tokens.Peek().Type)
                {
                    // Collects tokens up to the matching close parenthesis, dropping the outer
                    // pair, and builds them into an independent subtree so that the group acts as
                    // one operand.
                    case FilterTokenType.OpenParentheses:
                        tokens.Dequeue();
                        Queue<FilterToken> innerExpressionTokens = new Queue<FilterToken>();
                        int innerParenthesesCount = 0;
                        while (tokens.Count > 0)
                        {
                            FilterToken token = tokens.Peek();
                            if (token.Type == FilterTokenType.OpenParentheses)
                            {
                                innerParenthesesCount++;
                            }
                            else if (token.Type == FilterTokenType.CloseParentheses)
                            {
                                if (innerParenthesesCount == 0)
                                {
                                    tokens.Dequeue();
                                    break;
                                }
                                else
                                {
                                    innerParenthesesCount--;
                                }
                            }

                            innerExpressionTokens.Enqueue(tokens.Dequeue());
                        }

                        branch = BuildFilterTree(innerExpressionTokens);
                        break;
                    // A comparison is taken as three tokens in order: property, operator and
                    // constant. For example, Name eq 'x' becomes a BinaryOperationNode with Name
                    // on the left and 'x' on the right. The operator text must name a
                    // BinaryOperationType, ignoring case.
                    case FilterTokenType.PropertyName:
                        FilterToken prop = tokens.Dequeue();
                        FilterToken binaryOperator = tokens.Dequeue();
                        FilterToken constantToken = tokens.Dequeue();
                        if (!Enum.TryParse(binaryOperator.Value, true, out BinaryOperationType binaryOperation))
                        {
                            throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Binary operation {0} not implemented", binaryOperator.Value));
                        }

                        branch = new BinaryOperationNode(
                            new PropertyNode(prop.Value, prop),
                            binaryOperation,
                            new ConstantNode(constantToken.Value, constantToken),
                            binaryOperator);
                        break;
                    case FilterTokenType.FunctionName:
                        branch = ProcessFilterTreeFunctionNode(tokens);
                        break;
                    case FilterTokenType.And:
                    case FilterTokenType.Or:
                        // An operator needs a complete left side, so a leading and/or, or one that
                        // follows an operator whose Right is still empty, is rejected.
                        if (tree == null || (tree.NodeType == FilterTreeNodeType.BinaryOperator && ((BinaryOperationNode)tree).Right == null))
                        {
                            throw new ArgumentException("Bad $format syntax");
                        }
                        else
                        {
                            FilterTokenType operatorTokenType = tokens.Peek().Type;
                            tree = new BinaryOperationNode
                            {
                                OperationType = (BinaryOperationType)Enum.Parse(typeof(BinaryOperationType), operatorTokenType.ToString(), true),
                                Left = tree
                            };

                            tokens.Dequeue();
                            // And leaves Right empty for the next operand, but Or takes the entire
                            // rest of the queue as its Right, so and groups first. a eq 1 and b eq
                            // 2 or c eq 3 gives Or(And(a,b),c), and a or b and c gives
                            // Or(a,And(b,c)).
                            if (operatorTokenType == FilterTokenType.Or)
                            {
                                ((BinaryOperationNode)tree).Right = BuildFilterTree(tokens);
                            }

                            break;
                        }
                    // The unary node starts without an Expression; the next operand fills it
                    // through lastUnaryOperation.
                    case FilterTokenType.UnaryOperator:
                        branch = new UnaryOperationNode();
                        tokens.Dequeue();
                        break;
                    default:
                        throw new ArgumentException("Bad $format syntax");
                }

                // A pending unary node takes the operand before a binary node's Right does. In a
                // eq 1 and not b eq 2, the unary node becomes the Right of and, and b eq 2 then
                // becomes its Expression.
                if (branch != null)
                {
                    if (tree == null)
                    {
                        tree = branch;
                    }
                    else if (lastUnaryOperation != null && lastUnaryOperation.Expression == null)
                    {
                        lastUnaryOperation.Expression = branch;
                    }
                    else if (tree.NodeType == FilterTreeNodeType.BinaryOperator)
                    {
                        BinaryOperationNode binaryOperationNode = (BinaryOperationNode)tree;
                        // Two operands with no operator between them end here.
                        if (binaryOperationNode.Right != null)
                        {
                            throw new ArgumentException("Bad $format syntax");
                        }

                        binaryOperationNode.Right = branch;
                    }

                    if (branch.NodeType == FilterTreeNodeType.UnaryOperator)
                    {
                        lastUnaryOperation = (UnaryOperationNode)branch;
                    }
                }
            }

            return tree;
        }

        /// <summary>
        /// Matched ignoring case in Parse; any other name makes it throw NotImplementedException.
        /// </summary>
        private static readonly string[] SupportedQueryOptions = new string[] { "$count", "$select", "$expand", "$top", "$skip", "$orderby", "$filter", "$format", "lang", "$skiptoken", "$id" };

        /// <summary>
        /// Dequeues the function name, then one more token taken as its opening parenthesis, then
        /// every token up to the matching close parenthesis. Parentheses only move the depth count,
        /// and the Value of each other token is appended in order to a flat Arguments list. As a
        /// result, a nested call contributes its name and its arguments to that same list.
        /// </summary>
        private static IFilterTreeNode ProcessFilterTreeFunctionNode(Queue<FilterToken> tokens)
        {
            int innerParenthesesCount = 0;
            FilterToken functionName = tokens.Dequeue();
            FunctionCallNode functionCallNode = new FunctionCallNode(functionName.Value, functionName);
            tokens.Dequeue();
            FilterToken funcToken;
            while ((funcToken = tokens.Dequeue()).Type != FilterTokenType.CloseParentheses || innerParenthesesCount != 0)
            {
                if (funcToken.Type == FilterTokenType.OpenParentheses)
                {
                    innerParenthesesCount++;
                }
                else if (funcToken.Type == FilterTokenType.CloseParentheses)
                {
                    innerParenthesesCount--;
                }
                else
                {
                    functionCallNode.Arguments.Add(funcToken.Value);
                }
            }

            return functionCallNode;
        }
    }
}
