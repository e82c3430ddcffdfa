/*
 * Holds the name, id and modified date of one item, the element type of the cached date lists.
 */
using System;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class MetaDataDate
    {
        public string Name;

        public string Id;

        public DateTime ModifiedOn;

        public MetaDataDate(string name, string id, DateTime modifiedOn)
        {
            this.Name = name;
            this.Id = id;
            this.ModifiedOn = modifiedOn;
        }
    }
}
