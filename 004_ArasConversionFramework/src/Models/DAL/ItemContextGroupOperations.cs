namespace Aras.ConversionFramework.Models.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Aras.IOM;

    /// <summary>
    ///     Provides specific AML operations that are used for group operations with item(s).
    /// </summary>
    internal static class ItemContextGroupOperations
    {
        /// <summary>
        /// Unlock the items specified.
        /// </summary>
        /// <typeparam name="TSource">The type that implements <see cref="ItemContext"/> objects to unlock.</typeparam>
        /// <param name="items">Items that should be unlocked.</param>
        public static void Unlock<TSource>(this IEnumerable<TSource> items)
            where TSource : ItemContext
        {
            items.GroupByTypeAndCallAction(UnlockImpl<TSource>);
        }

        /// <summary>
        /// Lock the items specified.
        /// </summary>
        /// <typeparam name="TSource">The type that implements <see cref="ItemContext"/> objects to lock.</typeparam>
        /// <param name="items">Items that should be locked.</param>
        public static void Lock<TSource>(this IEnumerable<TSource> items)
            where TSource : ItemContext
        {
            items.GroupByTypeAndCallAction(LockImpl<TSource>);
        }

        /// <summary>
        /// The implementation of unlock group operation.
        /// </summary>
        /// <typeparam name="TSource">The type that implements <see cref="ItemContext"/> objects to unlock.</typeparam>
        /// <param name="items">Items that should be unlocked.</param>
        /// <param name="amlQueryBuilder">A text builder that contains the AML being built for group operation.</param>
        private static void UnlockImpl<TSource>(this IEnumerable<TSource> items, StringBuilder amlQueryBuilder)
            where TSource : ItemContext
        {
            if (!items.Any())
            {
                return;
            }

            // IDs are joined with commas into idlist, so "A1" and "B2" give idlist='A1,B2'.
            var itemIds = items.Select(item => item.ID).ToArray();
            // Only the first item's Type is written, which holds because the caller groups items
            // by Type.
            var firstItem = items.First();

            amlQueryBuilder.AppendFormat(
                CultureInfo.InvariantCulture,
                "<Item type='{0}' idlist='{1}' action='unlock'/>",
                firstItem.Type,
                string.Join(",", itemIds));
        }

        /// <summary>
        /// The implementation of lock group operation.
        /// </summary>
        /// <typeparam name="TSource">The type that implements <see cref="ItemContext"/> objects to lock.</typeparam>
        /// <param name="items">Items that should be locked.</param>
        /// <param name="amlQueryBuilder">A text builder that contains the AML being built for group operation.</param>
        private static void LockImpl<TSource>(this IEnumerable<TSource> items, StringBuilder amlQueryBuilder)
            where TSource : ItemContext
        {
            if (!items.Any())
            {
                return;
            }

            var itemIds = items.Select(item => item.ID).ToArray();
            var firstItem = items.First();

            amlQueryBuilder.AppendFormat(
                CultureInfo.InvariantCulture,
                "<Item type='{0}' idlist='{1}' action='lock'/>",
                firstItem.Type,
                string.Join(",", itemIds));
        }

        private static void GroupByTypeAndCallAction<TSource>(this IEnumerable<TSource> items, Action<IEnumerable<TSource>, StringBuilder> operationAction)
        where TSource : ItemContext
        {
            // Returns before building or sending anything, so an empty input never reaches
            // applyAML.
            if (!items.Any())
            {
                return;
            }

            // The innovator of the first item sends the request for every group, so all items are
            // expected to share one connection.
            var innovator = items.First().Item.getInnovator();
            // Each distinct Type gets its own group, so three items of two types produce two Item
            // elements inside the single AML request.
            var groups = items.GroupBy(item => item.Type).Select(itemGroup => itemGroup);
            var aml = new StringBuilder();

            aml.Append("<AML>");

            foreach (var @group in groups)
            {
                if (@group.Any())
                {
                    operationAction.Invoke(@group, aml);
                }
            }

            aml.Append("</AML>");

            // All groups go in one applyAML round trip; a failed result is passed to AssertItem,
            // which checks it for the whole batch.
            ItemContext.AssertItem(innovator.applyAML(aml.ToString()));
        }
    }
}
