/*
 * Declares the item-apply entry points: an initializer, two apply calls from one document into
 * another, and two relationship handlers for a single item element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IApplyItem
    {
        void Initialize();

        void ApplyItem(XmlDocument inDom, XmlDocument outDom);

        /// <summary>
        /// The ref parameters let an implementation replace either document, and both extra-info
        /// arguments default to null.
        /// </summary>
        void ApplyItem(ref XmlDocument inDom, ref XmlDocument outDom,
          AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo = null,
          LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo = null);

        void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom);

        void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom,
          Func<IEnumerable<XmlElement>, bool> relationshipsHandler);
    }
}
