/*
 * Combines allowed x-properties that share an Id into one, storing the four overridable values
 * instead of computing them. Merge replaces the label, default value and read-only setting with
 * the last merged values. Required and active are sticky: once required, it stays required, and
 * once active, it stays active. Example: an inactive base merged with an active property becomes
 * active, and a later inactive merge leaves it active.
 */
using System;

namespace Aras.Server.Core
{
    internal class MergedAllowedXProperty : AllowedXProperty
    {
        #region PropertyInfo overrides

        protected internal override string Label { get; protected set; }

        protected internal override string DefaultValue { get; protected set; }

        protected internal override bool IsRequired { get; protected set; }

        protected internal override bool Readonly { get; protected set; }

        #endregion

        /// <summary>
        /// Copies the base's effective values at this moment; the definition reference itself is
        /// shared.
        /// </summary>
        internal MergedAllowedXProperty(AllowedXProperty baseXProperty)
            : base(baseXProperty.XPropertyDefinitionInfo)
        {
            DefaultValue = baseXProperty.DefaultValue;
            Readonly = baseXProperty.Readonly;
            IsRequired = baseXProperty.IsRequired;
            Label = baseXProperty.Label;
            IsInactive = baseXProperty.IsInactive;
            RelationshipId = baseXProperty.RelationshipId;
        }

        internal MergedAllowedXProperty(AllowedXProperty baseXProperty, AllowedXProperty allowedXProperty)
            : this(baseXProperty)
        {
            Merge(allowedXProperty);
        }

        internal MergedAllowedXProperty Merge(AllowedXProperty mergedXProperty)
        {
            if (Id != mergedXProperty.Id)
            {
                // Merging properties with different Ids is rejected rather than mixing unrelated
                // definitions.
                throw new InvalidOperationException("Id of merged property must be the same as Id of this property");
            }

            Label = mergedXProperty.Label;
            DefaultValue = mergedXProperty.DefaultValue;
            Readonly = mergedXProperty.Readonly;

            if (mergedXProperty.IsRequired)
            {
                IsRequired = true;
            }

            if (!mergedXProperty.IsInactive)
            {
                IsInactive = false;
            }

            return this;
        }

        /// <summary>
        /// The only way to make a merged property inactive again after Merge has activated it.
        /// </summary>
        internal AllowedXProperty UpdateIsInactive(bool newIsInactive)
        {
            IsInactive = newIsInactive;
            return this;
        }
    }
}
