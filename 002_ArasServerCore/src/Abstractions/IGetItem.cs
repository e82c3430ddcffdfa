/*
 * Declares the item-reading contract. It has one current method, GetSingleItem, which fills an
 * output document that the caller supplies, and a set of obsolete members. Every obsolete member
 * here passes false to ObsoleteAttribute, so a call compiles with a warning rather than an error.
 * Most members pair an input document with an output document. The older ones take those documents
 * by ref, so an implementation may swap in a different document instance for the caller's
 * variable.
 */
using System.Text;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Reading items (CallContext.GetItem).
    /// </summary>
    public interface IGetItem
    {
        /// <summary>
        /// Nothing is returned; the result lands in outDom, which the caller must create before the
        /// call.
        /// </summary>
        void GetSingleItem(string itemTypeName, string itemId, string selectProperties, XmlDocument outDom);

        [System.Obsolete("Obosolete starting from 9.3.0 SP5.", false)]
        XmlDocument GetItemByName(string ctName, string name, int levels, string configPath, string selectAttribute);

        [System.Obsolete("Obosolete starting from 9.3.0 SP5. Use Innovator.getItemById instead.", false)]
        XmlDocument GetItemById(string ctName, string id, int levels, string configPath, string selectAttr);

        [System.Obsolete("Obsolete since 11 or earlier. Do not use in server code", false)]
        string[] MakeFieldListArray(string selectList);

        [System.Obsolete("Obsolete starting from 9.3.0 SP5.", false)]
        string GetItemByCriteria(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// The SQL builder, where clause, counter and result string are all passed by ref, so each
        /// may come back changed. parentNum is the only numeric input passed by value.
        /// </summary>
        [System.Obsolete("Obsolete starting from 9.3.0 SP5.", false)]
        bool GetItemByCriteriaEx(ref XmlDocument inDom, ref XmlDocument outDom, ref StringBuilder sql, ref string where, ref short counter,
            short parentNum, ref string result, string nodeName1, string nodeName2);

        /// <summary>
        /// This method and the four below share one shape: two documents passed by ref, with no
        /// return value.
        /// </summary>
        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void GetItem(ref XmlDocument itemDom, ref XmlDocument passedResponseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void GetRelatedItem(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void GetItemAllVersions(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void GetItemLastVersion(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void GetItemRelationships(ref XmlDocument inDom, ref XmlDocument outDom);
    }
}
