/*
 * Extends MetaDataDate with an ItemType's implementation type, and passes the name, id and
 * modification time on to the base constructor.
 */
using System;

namespace Aras.Server.Core
{
    [Serializable]
    internal class ItemTypeMetaDataDate : MetaDataDate
    {
        public string ImplementationType;

        public ItemTypeMetaDataDate(string name, string id, DateTime modifiedOn, string implementationType) : base(name, id, modifiedOn)
        {
            this.ImplementationType = implementationType;
        }
    }
}
