/*
 * Collects property names and data types for one entity kind, CurrentUser or CurrentItem, which is
 * fixed at construction. Add works out the kind from the query item's alias and stores a property
 * only when that kind matches and the name is not already stored.
 */
using System;
using System.Collections.Generic;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class MacItemPropertiesContainer : IMacItemPropertiesContainer
  {
    private readonly CurrentEntityType _currentEntityType;

    public IReadOnlyDictionary<string, Type> Properties { get { return _properties; } }

    private readonly Dictionary<string, Type> _properties = new Dictionary<string, Type>();

    internal MacItemPropertiesContainer(CurrentEntityType currentEntityType)
    {
      _currentEntityType = currentEntityType;
    }

    public void Add(string name, Type dataType, QueryItem queryItem)
    {
      var entityType = GetEntityType(queryItem);
      if (_currentEntityType != entityType)
      {
        return;
      }

      if (Properties.ContainsKey(name))
      {
        return;
      }

      _properties.Add(name, dataType);
    }

    private static CurrentEntityType GetEntityType(QueryItem queryItem)
    {
      if ("CurrentUser".Equals(queryItem.Alias, StringComparison.Ordinal))
      {
        return CurrentEntityType.CurrentUser;
      }

      if ("CurrentItem".Equals(queryItem.Alias, StringComparison.Ordinal))
      {
        return CurrentEntityType.CurrentItem;
      }

      // Any alias other than these two exact, case-sensitive strings throws, so Add fails for it
      // rather than skipping the property.
      throw new InvalidOperationException($"Unknown alias: {queryItem.Alias}");
    }
  }
}
