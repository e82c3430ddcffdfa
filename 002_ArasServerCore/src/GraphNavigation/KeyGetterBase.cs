/*
 * Abstract contract that maps a list of items to a dictionary of key strings.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
    public abstract class KeyGetterBase
    {
        public abstract IDictionary<string, string> GetKey(IList<Item> items);
    }
}
