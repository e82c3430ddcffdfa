/*
 * Lazily yields each child of an IOM item by index, from 0 to getItemCount() minus one; a count of
 * zero yields nothing.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal static class ItemExtension
  {
    public static IEnumerable<Item> Enumerate(this Item item)
    {
      int length = item.getItemCount();
      for (int i = 0; i < length; i++)
      {
        yield return item.getItemByIndex(i);
      }
    }
  }
}
