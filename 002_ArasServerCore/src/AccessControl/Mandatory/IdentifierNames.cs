/*
 * Defines dotted identifier strings, each beginning with "MacPolicy." and grouped by a second
 * segment: CurrentUser, CurrentItem, String or Collection. They are const fields, so their values
 * are compiled into each caller. Only the string values are compared with identifiers, so changing
 * a value changes which names match.
 */
using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class IdentifierNames
  {
    internal const string CurrentUserIsMemberOf = "MacPolicy.CurrentUser.IsMemberOf";

    internal const string StringContains = "MacPolicy.String.Contains";

    internal const string CollectionIsEmpty = "MacPolicy.Collection.IsEmpty";

    internal const string CollectionOverlaps = "MacPolicy.Collection.Overlaps";

    internal const string CollectionContains = "MacPolicy.Collection.Contains";

    internal const string CurrentItemHasUserVisibility = "MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess";

    internal const string CurrentItemIsClassifiedByXClass = "MacPolicy.CurrentItem.IsClassifiedByXClass";

    internal const string CurrentItemIsXPropertyDefined = "MacPolicy.CurrentItem.IsXPropertyDefined";

    internal const string CurrentUserIsClassifiedByXClass = "MacPolicy.CurrentUser.IsClassifiedByXClass";

    internal const string CurrentUserIsXPropertyDefined = "MacPolicy.CurrentUser.IsXPropertyDefined";
  }
}
