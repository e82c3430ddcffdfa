/*
 * An allowed x-property attached through a class, which can override the definition's label,
 * default value, read-only and required settings. Each overridden getter uses the override's value
 * when IsOverridden is set, and the definition's value otherwise. Instances are read from
 * relationship rows or built from a definition. Override layers a child's set overrides onto this
 * instance in place, and Clone produces a separate copy. CompareOverridableProperty compares the
 * resulting effective values.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ClassAllowedXProperty : AllowedXProperty
    {
        #region PropertyInfo overrides

        /// <summary>
        /// Example: an override of (true, "Weight") returns "Weight" even when the definition's
        /// label differs; (false, anything) returns the definition's label.
        /// </summary>
        protected internal override string Label => OverriddenLabel.IsOverridden ? OverriddenLabel.Value : 
            XPropertyDefinitionInfo?.Label;

        protected internal override string DefaultValue => OverriddenDefaultValue.IsOverridden ?  OverriddenDefaultValue.Value : 
            XPropertyDefinitionInfo?.DefaultValue;

        /// <summary>
        /// Unlike the other three, this is an OR. An override of (true, false) cannot clear a
        /// definition that is itself required, so the result stays true.
        /// </summary>
        protected internal override bool IsRequired => OverriddenIsRequired.IsOverridden && OverriddenIsRequired.Value ||
                                               XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsRequired;

        /// <summary>
        /// Here the override fully wins, so (true, false) makes a read-only definition editable.
        /// </summary>
        protected internal override bool Readonly => OverriddenReadOnly.IsOverridden ?  OverriddenReadOnly.Value : 
            XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.Readonly;
        
        #endregion

        internal OverrideValue<string> OverriddenLabel { get; private set; }

        internal OverrideValue<bool> OverriddenReadOnly { get; private set; }

        internal OverrideValue<string> OverriddenDefaultValue { get; private set; }

        internal OverrideValue<bool> OverriddenIsRequired { get; private set; }

        /// <summary>
        /// Starts with all four settings not overridden.
        /// </summary>
        private ClassAllowedXProperty()
        {
            OverriddenLabel = new OverrideValue<string>(false, null);
            OverriddenDefaultValue= new OverrideValue<string>(false, null);
            OverriddenIsRequired = new OverrideValue<bool>(false, false);
            OverriddenReadOnly = new OverrideValue<bool>(false, false);
        }

        /// <summary>
        /// Each flag column counts only when it equals "1", and absent columns default to null, so
        /// missing data means not overridden and false. The base constructor reads the two id
        /// columns, so no definition is attached yet.
        /// </summary>
        internal ClassAllowedXProperty(IInnovatorDataSet dataset)
            : base(dataset)
        {
            IsInactive = (string)dataset["inactive", null] == "1";
            OverriddenDefaultValue= new OverrideValue<string>((string)dataset["override_default_value", null] == "1", (string)dataset["default_value", null]);
            OverriddenLabel = new OverrideValue<string>((string)dataset["override_label", null] == "1", (string)dataset["label", null]);
            OverriddenReadOnly = new OverrideValue<bool>((string) dataset["override_readonly", null] == "1", (string)dataset["readonly", null] == "1");
            OverriddenIsRequired = new OverrideValue<bool>((string)dataset["override_is_required", null] == "1", (string)dataset["is_required", null] == "1");
        }

        /// <summary>
        /// Takes everything from the definition; no setting is overridden.
        /// </summary>
        internal ClassAllowedXProperty(PropertyInfo xPropertyDefinitionInfo)
            : base(xPropertyDefinitionInfo)
        {
            OverriddenLabel = new OverrideValue<string>(false, null);
            OverriddenDefaultValue = new OverrideValue<string>(false, null);
            OverriddenIsRequired = new OverrideValue<bool>(false, false);
            OverriddenReadOnly = new OverrideValue<bool>(false, false);
        }

        /// <summary>
        /// Overrides only required and label; default value and read-only stay not overridden.
        /// </summary>
        internal ClassAllowedXProperty(PropertyInfo xPropertyDefinitionInfo, OverrideValue<bool> required, OverrideValue<string> label, bool inactive)
            : base(xPropertyDefinitionInfo)
        {
            OverriddenDefaultValue = new OverrideValue<string>(false, null);
            OverriddenReadOnly = new OverrideValue<bool>(false, false);
            OverriddenIsRequired = required;
            OverriddenLabel = label;
            IsInactive = inactive;
        }

        /// <summary>
        /// Goes through the PropertyInfo constructor, so XPropertyDefinitionInfo must be set
        /// because its Id is read. The definition reference is shared, while each override is
        /// replaced by its Clone().
        /// </summary>
        internal ClassAllowedXProperty Clone()
        {
            return new ClassAllowedXProperty(XPropertyDefinitionInfo)
            {
                OverriddenDefaultValue = OverriddenDefaultValue.Clone(),
                OverriddenReadOnly = OverriddenReadOnly.Clone(),
                OverriddenIsRequired = OverriddenIsRequired.Clone(),
                OverriddenLabel = OverriddenLabel.Clone(),
                IsInactive = IsInactive,
                RelationshipId = RelationshipId
            };
        }

        /// <summary>
        /// Changes this instance and returns it. Only the child's overrides with IsOverridden set
        /// replace the current ones. IsInactive and RelationshipId are always taken from the child.
        /// A different Id throws InvalidOperationException.
        /// </summary>
        internal ClassAllowedXProperty Override(ClassAllowedXProperty childXProperty)
        {
            if (childXProperty.Id != Id)
            {
                throw new System.InvalidOperationException("Id of overriden property must be the same as Id of this property");
            }

            if (childXProperty.OverriddenLabel.IsOverridden)
            {
                OverriddenLabel = childXProperty.OverriddenLabel.Clone();
            }
            if (childXProperty.OverriddenIsRequired.IsOverridden)
            {
                OverriddenIsRequired = childXProperty.OverriddenIsRequired.Clone();
            }
            if (childXProperty.OverriddenDefaultValue.IsOverridden)
            {
                OverriddenDefaultValue = childXProperty.OverriddenDefaultValue.Clone();
            }
            if (childXProperty.OverriddenReadOnly.IsOverridden)
            {
                OverriddenReadOnly = childXProperty.OverriddenReadOnly.Clone();
            }
            IsInactive = childXProperty.IsInactive;
            RelationshipId = childXProperty.RelationshipId;

            return this;
        }

        /// <summary>
        /// Compares effective getter values, not override flags. Two instances reaching the same
        /// label by override and by definition therefore compare equal.
        /// </summary>
        internal bool CompareOverridableProperty(ClassAllowedXProperty classAllowedXProperty)
        {
            return IsInactive == classAllowedXProperty.IsInactive &&
                   IsRequired == classAllowedXProperty.IsRequired &&
                   DefaultValue == classAllowedXProperty.DefaultValue &&
                   Label == classAllowedXProperty.Label &&
                   Readonly == classAllowedXProperty.Readonly;
        }
    }
}
