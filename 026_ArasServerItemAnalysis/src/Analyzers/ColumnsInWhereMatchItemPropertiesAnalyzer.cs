using System.Globalization;
using System.Linq;
using System;
using Aras.Server.Core.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.ItemAnalysis.Analyzers
{
    /// <summary>
    /// Every column a where attribute names must be a property column of the item's type. Items
    /// whose type is unknown (an empty database model) are not checked.
    /// </summary>
    internal class ColumnsInWhereMatchItemPropertiesAnalyzer : WhereAttributeAnalyzer
    {
        protected override string Category => "ColumnsInWhereMatchItemProperties";

        protected override string FindViolation(WhereClause whereClause, ItemModel model)
        {
            if (model.DatabaseModel.Properties.Count == 0)
            {
                return null;
            }

            foreach (ColumnReferenceExpression column in Find<ColumnReferenceExpression>(whereClause))
            {
                if (column.ColumnType != ColumnType.Regular || column.MultiPartIdentifier == null)
                {
                    continue;
                }

                string columnName = column.MultiPartIdentifier.Identifiers.Last().Value;
                if (!model.DatabaseModel.Properties.Any(property => string.Equals(property.ColumnName, columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    return string.Format(CultureInfo.InvariantCulture, "Column \"{0}\" is not a property of the item type.", columnName);
                }
            }

            return null;
        }
    }
}
