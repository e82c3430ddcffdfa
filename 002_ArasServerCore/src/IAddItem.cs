using System.Xml;

using Aras.Server.Core.Security.Identity;

namespace Aras.Server.Core
{
    /// <summary>
    /// interface for AddItem module.
    /// </summary>
    internal interface IAddItem
    {
        /// <summary>Initialize AddItem module</summary>
        void Initialize();

        /// <summary>custom method of AML Engine for add commands.
        /// </summary>
        /// <param name="itemDom">document which is supposed to be added to database.</param>
        /// <param name="responseDom">Response Document.</param>
        void AddItem(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// custom method of AML Engine for add commands.
        /// </summary>
        /// <param name="inDom">document which is supposed to be added to database.</param>
        /// <param name="outDom">Response Document.</param>
        /// <param name="parentTypeName">Parent name type.</param>
        void AddItemEx(XmlDocument inDom, XmlDocument outDom, string parentTypeName);

        /// <summary>
        /// custom method of AML Engine for add commands.
        /// </summary>
        /// <param name="inDom">document which is supposed to be added to database.</param>
        /// <param name="outDom">Response Document.</param>
        /// <param name="permissionCheck"> boolean variable, which cheks permission.</param>
        /// <param name="parentTypeName">Parent name type.</param>
        /// <param name="itemTypeTableName">Name of item type table.</param>
        void AddRelationship(XmlDocument inDom, XmlDocument outDom, bool permissionCheck, string parentTypeName, string itemTypeTableName);

        /// <summary>
        /// Takes extra add information in addition to the input and output documents.
        /// </summary>
        void AddItem(XmlDocument inDom, AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
          XmlDocument outDom);

        /// <param name="itemTypeId">ID of the item type which should be checked.</param>
        void RegisterNewIsRelationshipItemType(string itemTypeId);

        /// <summary>
        /// Method implements AddItem operation.
        /// </summary>    
        /// <param name="itemDom">input document;</param>    
        /// <param name="responseDom">output document;</param>
        void AddItemImpl(XmlDocument itemDom, XmlDocument responseDom);
    }
}
