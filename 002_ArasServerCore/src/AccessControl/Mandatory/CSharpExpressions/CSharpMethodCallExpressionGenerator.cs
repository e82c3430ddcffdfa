/*
 * Turns one policy-condition method call into a LINQ expression tree that calls a private static
 * helper of this class. The helper receives the argument expressions already built, plus the user
 * identity cache and the current user's id where needed. Generate chooses the helper from the
 * method name, and Call finds it by reflection under the nameof-supplied name. The helpers return
 * null when an input is missing, except HasUserVisibilityPolicyAccess and GetFlag, which return
 * false. Nothing runs here; the helpers run only when the built expression is compiled and
 * invoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aras.QueryBuilder;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    /// <summary>
    /// Makes the C# expression of one MacPolicy method call of a policy condition, the
    /// counterpart of the SQL that the *MethodCodeGenerator classes write. Each expression is a
    /// bool?, null where the SQL would compare a missing value.
    /// </summary>
    internal class CSharpMethodCallExpressionGenerator : ICSharpMethodCallExpressionGenerator
    {
        private readonly IUserIdentityCache _userIdentityCache;
        private readonly ICachePermissions _cachePermissions;
        private readonly IExpressionTypeConverter _expressionTypeConverter;

        public CSharpMethodCallExpressionGenerator(IUserIdentityCache userIdentityCache, ICachePermissions cachePermissions, IExpressionTypeConverter expressionTypeConverter)
        {
            _userIdentityCache = userIdentityCache;
            _cachePermissions = cachePermissions;
            _expressionTypeConverter = expressionTypeConverter;
        }

        /// <exception cref="NotSupportedException">The method is not one a policy can call here.</exception>
        public LinqExpression Generate(CSharpMethodCallExpressionGeneratorContext context)
        {
            var methodName = (string)context.MethodCall.MethodName;
            var arguments = context.Arguments;
            // The cache goes into the tree as a constant typed as the interface, so the helper's
            // parameter type matches exactly.
            var cache = LinqExpression.Constant(_userIdentityCache, typeof(IUserIdentityCache));
            // This is an expression, not a value: the id is read from the current user each time
            // the built expression runs.
            var userId = Call(nameof(GetId), context.CurrentUser);
            switch (methodName)
            {
                case "MacPolicy.CurrentUser.IsMemberOf":
                    return Call(nameof(IsMemberOf), cache, arguments[0], userId);
                case "MacPolicy.String.Contains":
                    return Call(nameof(StringContains), arguments[0], arguments[1]);
                case "MacPolicy.Collection.IsEmpty":
                    return Call(nameof(CollectionIsEmpty), arguments[0]);
                case "MacPolicy.Collection.Contains":
                    // Expression.Call needs argument types that fit the parameters, so a
                    // value-typed constant such as an int must be boxed to object to match
                    // CollectionContains.
                    return Call(nameof(CollectionContains), arguments[0], LinqExpression.Convert(GetCollectionValue(context), typeof(object)));
                case "MacPolicy.Collection.Overlaps":
                    return Call(nameof(CollectionOverlaps), arguments[0], arguments[1]);
                case "MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess":
                    return Call(nameof(HasUserVisibilityPolicyAccess), cache, LinqExpression.Property(context.CurrentItem, nameof(ItemWithProperties.UserVisibilityIdentityIds)), userId);
                case "MacPolicy.CurrentItem.IsClassifiedByXClass":
                    return Call(nameof(GetFlag), LinqExpression.Property(context.CurrentItem, nameof(ItemWithProperties.ItemXClassClassifications)), arguments[0]);
                case "MacPolicy.CurrentUser.IsClassifiedByXClass":
                    return Call(nameof(GetFlag), LinqExpression.Property(context.CurrentUser, nameof(ItemWithProperties.ItemXClassClassifications)), arguments[0]);
                case "MacPolicy.CurrentItem.IsXPropertyDefined":
                    return Call(nameof(GetFlag), LinqExpression.Property(context.CurrentItem, nameof(ItemWithProperties.ItemXPropertyDefinitions)), arguments[0]);
                case "MacPolicy.CurrentUser.IsXPropertyDefined":
                    return Call(nameof(GetFlag), LinqExpression.Property(context.CurrentUser, nameof(ItemWithProperties.ItemXPropertyDefinitions)), arguments[0]);
                default:
                    throw new NotSupportedException(FormattableString.Invariant($"{methodName} is not supported."));
            }
        }

        /// <summary>
        /// A constant searched for in an item attribute is read as the type of the attribute's
        /// values, so that it can equal one of them.
        /// </summary>
        private LinqExpression GetCollectionValue(CSharpMethodCallExpressionGeneratorContext context)
        {
            // Only a constant second argument is retyped; any other argument expression is passed
            // as built. The first parameter is cast to Property, so a collection given any other
            // way throws InvalidCastException. Example: for an integer-typed attribute, the
            // constant "5" becomes int 5, which can equal a boxed 5 in the set. The string "5"
            // would not.
            if (context.MethodCall.Parameters[1] is Constant constant)
            {
                var collection = (Property)context.MethodCall.Parameters[0];
                var attribute = _cachePermissions.GetItemAttributeByName(collection.QueryItemProperty.Name);
                return _expressionTypeConverter.CastConstantExpressionToType(NetTypeConverter.GetNetType(attribute.Type), null, constant, context.Arguments[1]);
            }

            return context.Arguments[1];
        }

        private static LinqExpression Call(string methodName, params LinqExpression[] arguments)
        {
            // The lookup covers non-public static methods by name. Overloading any helper would
            // make GetMethod throw AmbiguousMatchException.
            return LinqExpression.Call(typeof(CSharpMethodCallExpressionGenerator).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static)!, arguments);
        }

        private static string GetId(ItemWithProperties entity)
        {
            // A missing property dictionary, a missing "id" key or a non-string value gives null.
            // That makes IsMemberOf unknown and the visibility check false.
            return entity.ItemProperties != null && entity.ItemProperties.TryGetValue("id", out var id) ? id as string : null;
        }

        private static bool? IsMemberOf(IUserIdentityCache userIdentityCache, string identityId, string userId)
        {
            if (identityId is null || userId is null)
            {
                return null;
            }

            return userIdentityCache.GetIdentityIdsByUserId(userId).Contains(identityId);
        }

        private static bool? StringContains(string value, string part)
        {
            if (value is null || part is null)
            {
                return null;
            }

            // The comparison mode comes from StringComparisonConstants.DefaultStringComparison. An
            // empty part yields true, since IndexOf returns 0 for it.
            return value.IndexOf(part, StringComparisonConstants.DefaultStringComparison) >= 0;
        }

        private static bool? CollectionIsEmpty(ISet<object> collection)
        {
            return collection is null ? null : collection.Count == 0;
        }

        private static bool? CollectionContains(ISet<object> collection, object value)
        {
            if (collection is null || value is null)
            {
                return null;
            }

            return collection.Contains(value);
        }

        private static bool? CollectionOverlaps(ISet<object> first, ISet<object> second)
        {
            if (first is null || second is null)
            {
                return null;
            }

            // This is true when the sets share at least one element under their own comparers, so
            // an empty set on either side gives false.
            return first.Overlaps(second);
        }

        /// <summary>
        /// The item is visible when one of the identities that see it (read for the item by the
        /// user visibility SQL) is an identity of the user.
        /// </summary>
        private static bool? HasUserVisibilityPolicyAccess(IUserIdentityCache userIdentityCache, ISet<string> itemIdentityIds, string userId)
        {
            if (itemIdentityIds is null || userId is null)
            {
                // Unlike the other null-checking helpers, missing input here means no access
                // (false), not unknown.
                return false;
            }

            return userIdentityCache.GetIdentityIdsByUserId(userId).Overlaps(itemIdentityIds);
        }

        /// <summary>
        /// A flag that was not read for the entity counts as not set.
        /// </summary>
        private static bool? GetFlag(IReadOnlyDictionary<string, bool> flags, string name)
        {
            // The result is never null despite the bool? return type. Example: flags {"X": true}
            // gives true for "X" and false for "Y"; null flags give false.
            return flags != null && flags.TryGetValue(name, out var flag) && flag;
        }
    }
}
