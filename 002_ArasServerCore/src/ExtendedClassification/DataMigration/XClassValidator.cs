using System;

namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Checks a class's sort order against its flattened properties.
/// </summary>
internal class XClassValidator
{
    private readonly XClassMigrationModel _classMigrationModel;

    internal List<string> ValidationErrors { get; }

    internal bool HasError { get; private set; }

    public XClassValidator(XClassMigrationModel xClassMgrModel)
    {
        this._classMigrationModel = xClassMgrModel;
        this.ValidationErrors = new List<string>();
    }

    internal void Validate()
    {
        this.HasError = this.IncosistentSortOrder();
    }

    /// <summary>
    /// Returns true when the count differs, an Id repeats or an Id is not among the flattened properties. Example:
    /// "a,a" against properties a and b fails. An empty sort order always passes.
    /// </summary>
    internal bool IncosistentSortOrder()
    {
        var hasSortOrderError = false;

        if (!string.IsNullOrEmpty(this._classMigrationModel.SortOrder))
        {
            var ordered = this._classMigrationModel.SortOrder.Split(',').ToList();

            if (ordered.Count != this._classMigrationModel.XClassXPropertyFlatten.Count || ordered.Distinct().Count() != ordered.Count)
            {
                hasSortOrderError = true;
            }
            else
            {
                foreach (var propId in ordered)
                {
                    if (this._classMigrationModel.XClassXPropertyFlatten.All(p1 => p1.Id != propId))
                    {
                        hasSortOrderError = true;
                    }
                }
            }

            if (hasSortOrderError)
            {
                this.ValidationErrors.Add("xClassValidation_BadSortOrder");
            }
        }

        return hasSortOrderError;
    }
}
