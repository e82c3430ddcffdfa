/*
 * Checks property elements of an AML item that carry one kind of condition attribute, and is the
 * shared base for analyzers of that kind. ExtractPropertyConditionAttributeFromItem walks the item
 * XML for property elements whose condition equals the protected Condition field, with or without
 * a leading "not ". It pairs each match with its database property model. Properties the item type
 * doesn't define are reported as violations and dropped. AnalyzeConditionAttribute then reports
 * the first token that the derived FindNotAllowedTokens rejects for a parsed WHERE clause, under
 * the derived Category.
 */
using Aras.Server.ItemAnalysis;
using Aras.Server.ItemAnalysis.Analyzers;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core.ItemAnalysis.Analyzers
{
    internal abstract class PropertyConditionAttributeClauseAnalyzer : IItemAnalyzer
    {
        protected const string ConditionAttributeName = @"condition";
        protected const string SqlCommandPrefix = @"SELECT * FROM [USER] WHERE ";

        /// <summary>
        /// Created once per analyzer instance with quoted identifiers off, since false is the
        /// initial QUOTED_IDENTIFIER setting of TSql100Parser.
        /// </summary>
        protected readonly TSqlParser Parser;

        /// <summary>
        /// Compared case-insensitively against each condition attribute, and both the "x" and "not
        /// x" forms match the value held here.
        /// </summary>
        protected string Condition = string.Empty;

        protected abstract string Category { get; }

        protected PropertyConditionAttributeClauseAnalyzer()
        {
            Parser = new TSql100Parser(false);
        }

        public abstract void Analyze(ItemAnalysisContext itemAnalysisContext);

        protected static string ComposeViolationMessage(IList<ParseError> errors)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Parse error occurred during analyze condition attribute:\\r\\n {0}",
                 string.Join("\r\n", errors.Select(e => e.Message)));
        }

        /// <summary>
        /// Recurses depth-first, and only childless elements are tested. An element with child
        /// elements is treated as a container, and only its non-Item children are searched. Nested
        /// Item elements and everything under them are skipped, and a container's own condition
        /// attribute is never checked. Example with condition "in": &lt;a condition="IN"/&gt; and
        /// &lt;b condition="not in"/&gt; are returned, while &lt;c condition="like"/&gt; and
        /// &lt;d/&gt; are not.
        /// </summary>
        protected XmlElement[] GetItemPropertiesWithCondition(XmlElement targetNode, string condition, ItemAnalysisContext itemAnalysisContext)
        {
            XmlNodeList elements = targetNode.SelectNodes("./*");
            if (elements.Count > 0)
            {
                List<XmlElement> result = new List<XmlElement>();
                foreach (XmlElement element in elements)
                {
                    if (element.LocalName != "Item")
                    {
                        result.AddRange(GetItemPropertiesWithCondition(element, condition, itemAnalysisContext));
                    }
                }

                return result.ToArray();
            }

            var conditionAttribute = targetNode.GetAttribute(ConditionAttributeName);

            if (!string.IsNullOrEmpty(conditionAttribute))
            {
                if (string.Equals(conditionAttribute, condition, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(conditionAttribute, "not " + condition, StringComparison.OrdinalIgnoreCase))
                {
                    return new[] { targetNode };
                }
            }

            return new XmlElement[0];
        }

        /// <summary>
        /// Keeps only matches that resolve to a database property, so the result can be shorter
        /// than the list of matched elements.
        /// </summary>
        protected PropertyConditionModel[] ExtractPropertyConditionAttributeFromItem(ItemAnalysisContext itemAnalysisContext)
        {
            List<PropertyConditionModel> result = new List<PropertyConditionModel>();
            var properties = GetItemPropertiesWithCondition(itemAnalysisContext.Model.Item, Condition, itemAnalysisContext);
            foreach (var prop in properties)
            {
                PropertyDatabaseModel propertyModel = GetPropertyModelByNameFromAnalysisContext(prop, itemAnalysisContext);
                if (propertyModel != null)
                {
                    result.Add(new PropertyConditionModel(propertyModel, prop.GetAttribute(ConditionAttributeName), prop));
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Matches the element's local name against non-translation column names; SingleOrDefault
        /// throws if two such properties share that column name.
        /// </summary>
        protected PropertyDatabaseModel GetPropertyModelByNameFromAnalysisContext(XmlElement popertyNode, ItemAnalysisContext itemAnalysisContext)
        {
            PropertyDatabaseModel propertyModel = itemAnalysisContext.Model.DatabaseModel.Properties
                .SingleOrDefault(model => !model.IsTranslation && model.ColumnName == popertyNode.LocalName);

            if (propertyModel == null)
            {
                //some transactions use Item to get property by name directly (getElement for example) so we should not apply validation here
                XmlAttribute actionAttribute = itemAnalysisContext.Model.Item.Attributes[@"action"];
                // The action is read from the top item of the context, not from the item that owns
                // the property node. The synthetic model has IsTranslation false and no data type.
                if (actionAttribute != null && string.Equals(actionAttribute.Value, @"cmf_getElement", StringComparison.OrdinalIgnoreCase))
                {
                    propertyModel = new PropertyDatabaseModel(popertyNode.LocalName, false, null);
                }
                else
                {
                    // Null is returned after reporting, and
                    // ExtractPropertyConditionAttributeFromItem skips the property.
                    itemAnalysisContext.ReportViolation(new Violation(Category, "Refer property is not Item property", new ViolationLocation(popertyNode)));
                }
            }

            return propertyModel;
        }

        protected void AnalyzeConditionAttribute(WhereClause where, ItemAnalysisContext itemAnalysisContext, PropertyConditionModel itemProperty)
        {
            // Only the first forbidden token is reported, so each property yields at most one
            // violation here.
            TSqlParserToken firstNotAllowedToken = FindNotAllowedTokens(where, itemProperty.PropertyModel).FirstOrDefault();

            if (firstNotAllowedToken != null)
            {
                itemAnalysisContext.ReportViolation(new Violation(Category, string.Format(CultureInfo.InvariantCulture, "\"{0}\" forbidden in property condition.", firstNotAllowedToken.Text), new ViolationLocation(itemProperty.Node)));
            }               
        }

        protected abstract IEnumerable<TSqlParserToken> FindNotAllowedTokens(WhereClause whereClause, PropertyDatabaseModel propertyModel);

        protected static string ReplaceForbiddenCharacters(string name)
        {
            // Example: "my-prop" becomes "my_prop", and other characters stay as they are.
            return name.Replace("-", "_");
        }
    }
}
