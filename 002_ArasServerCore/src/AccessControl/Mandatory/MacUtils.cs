/*
 * Declares the collecting contracts used while a mandatory access control policy is processed: one
 * accumulates user-visibility SQL, one records item properties with their .NET types and query
 * items, one stores derived attribute descriptions by name, and one gathers X-class and
 * X-property-defined condition calls plus allowed X-properties. Each pairs a read view with an add
 * method, so callers append pieces as they find them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal interface IMacUserVisibilityPolicyContainer
    {
        string UserVisibilityPolicySql { get; }

        void AddUserVisibilityPolicySql(string sql);
    }

    internal interface IMacItemPropertiesContainer
    {
        IReadOnlyDictionary<string, Type> Properties { get; }

        void Add(string name, Type dataType, Aras.QueryBuilder.QueryItem queryItem);
    }

    internal interface IMacDerivedAttributeInfoContainer
    {
        IReadOnlyDictionary<string, MacDerivedAttributeInfo> Attributes { get; }

        void AddAttribute(string name, MacDerivedAttributeInfo macDerivedAttributeInfo);
    }

    internal interface IMacXPropertiesContainer
    {
        IReadOnlyCollection<Aras.QueryBuilder.MethodCallExpression> IsClassifiedByXClassConditions { get; }

        IReadOnlyCollection<Aras.QueryBuilder.MethodCallExpression> IsXPropertyDefinedConditions { get; }

        ImmutableHashSet<AllowedXProperty> GetXProperties();

        void AddIsClassifiedByXClassCondition(Aras.QueryBuilder.MethodCallExpression expression);

        void AddIsXPropertyDefinedCondition(Aras.QueryBuilder.MethodCallExpression expression);

        void AddXProperty(AllowedXProperty xProperty);
    }
}
