/*
 * Builds and runs single "get" queries through the held Innovator instance, and turns an error
 * result into an exception, so callers get either a result item or a throw. Both public overloads
 * funnel into one private builder; the four-argument form passes null for levels.
 */
using Aras.IOM;

namespace Aras.Server.Core.DynamicProductNavigation
{
    internal class DynamicProductNavigationDataLayer : IDynamicProductNavigationDataLayer
    {
        private readonly Innovator _innovator;

        internal DynamicProductNavigationDataLayer(Innovator innovator)
        {
            _innovator = innovator;
        }

        public Item GetItem(string criteriaName, string criteriaValue, string itemType, string selectAttribute)
        {
            return GetItemBase(criteriaName, criteriaValue, itemType, selectAttribute, null);
        }

        public Item GetItem(string criteriaName, string criteriaValue, string itemType, string selectAttribute, string levelsAttribure)
        {
            return GetItemBase(criteriaName, criteriaValue, itemType, selectAttribute, levelsAttribure);
        }

        /// <summary>
        /// Null or empty levels and select values leave those attributes off the request entirely
        /// rather than setting them to an empty string.
        /// </summary>
        private Item GetItemBase(string criteriaName, string criteriaValue, string itemType, string selectAttribute, string levelsAttribure)
        {
            Item item = _innovator.newItem(itemType, "get");
            item.setProperty(criteriaName, criteriaValue);

            if (!string.IsNullOrEmpty(levelsAttribure))
            {
                item.setAttribute("levels", levelsAttribure);
            }

            if (!string.IsNullOrEmpty(selectAttribute))
            {
                item.setAttribute("select", selectAttribute);
            }

            item = item.apply();

            if (item.isError())
            {
                throw new InnovatorServerException(item.dom);
            }

            return item;
        }
    }
}
