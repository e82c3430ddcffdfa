/*
 * Gives typed access to ItemObject property state. Each method turns a selector lambda such as x
 * => x.Name into the member name, then looks up the property of that name on the item. The member
 * name must match a defined property, because the lookup indexes the item's property dictionary
 * directly and throws KeyNotFoundException otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Aras.Server.Core.ObjectModel.ExceptionTypes;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

namespace Aras.Server.Core.ObjectModel.Extensions
{
    internal static class ItemObjectExtension
    {
        private static string GetPropertyName(LambdaExpression expression)
        {
            var body = expression.Body;
            // Only a bare member access is accepted. A selector on a value-typed member, such as x
            // => x.Count with Count an int, is wrapped in a Convert node to fit Func<T, object>
            // and is rejected here. For x => x.A.B the name returned is B.
            if (body.NodeType != ExpressionType.MemberAccess)
            {
                throw new InvalidExpressionException();
            }
            return ((MemberExpression) body).Member.Name;
        }

        #region IsUnknown

        public static bool IsUnknown<T>(this T itemObject, Expression<Func<T, object>> exp)
            where T : ItemObject
        {
            var name = GetPropertyName(exp);
            return itemObject.Property(name).IsUnknown;
        }

        #endregion

        #region IsNull

        public static bool IsNullable<T>(this T itemObject, Expression<Func<T, object>> exp)
            where T : ItemObject
        {
            var name = GetPropertyName(exp);
            return itemObject.Property(name).IsNullable;
        }

        #endregion

        #region Attributes

        public static IDictionary<string, string> GetAttributes<T>(this T itemObject,
            Expression<Func<T, object>> exp) where T : ItemObject
        {
            var name = GetPropertyName(exp);
            return itemObject.Property(name).Attributes;
        }

        #endregion

        public static void Cleanup<T>(this T itemObject, Expression<Func<T, object>> exp) where T : ItemObject
        {
            var name = GetPropertyName(exp);
            itemObject.Property(name).Cleanup();
        }
    }
}
