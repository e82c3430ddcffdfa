using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// How GetItemRepeatConfig resolves the repeated structure of its root items (legacy, as saved,
    /// released or current generations): first the dependencies of each item down to repeatTimes
    /// levels, then the items themselves, then one tree per root.
    /// </summary>
    internal interface IGetItemRepeatConfigStrategy
    {
        IDictionary GetDictionaryOfItemDependencies(int repeatTimes);

        List<string> GetFlatIDListOfItemDependencies(IDictionary dependencyDictionary);

        /// <summary>
        /// Returns the items of idList in one response, or the fault of the query.
        /// </summary>
        XmlDocument GetItemsForStructure(List<string> idList);

        /// <summary>
        /// Nests the items that rootElement depends on beneath it, visiting each item once per root.
        /// </summary>
        void BuildItemStructure(IDictionary queryOutDictionary, XmlElement rootElement, IDictionary dependencyDictionary, int repeatTimes, List<string> visitedItemIDs);
    }
}
