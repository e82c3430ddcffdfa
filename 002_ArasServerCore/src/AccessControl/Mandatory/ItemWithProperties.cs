/*
 * Holds an item's evaluated data for policy checks: regular property values, xClass classification
 * flags, xProperty defined flags, xProperty values and, optionally, the identity ids used for user
 * visibility. The properties are get-only, and the collections are stored exactly as passed in.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class ItemWithProperties
  {
    public IReadOnlyDictionary<string, object> ItemProperties { get; }

    public IReadOnlyDictionary<string, bool> ItemXClassClassifications { get; }

    public IReadOnlyDictionary<string, bool> ItemXPropertyDefinitions { get; }

    public IReadOnlyDictionary<string, object> ItemXProperties { get; }

    public ISet<string> UserVisibilityIdentityIds { get; }
    /// <summary>
    /// userVisibilityIdentityIds defaults to null, so consumers must handle an absent set.
    /// </summary>
    public ItemWithProperties(IReadOnlyDictionary<string, object> props, IReadOnlyDictionary<string,bool> xClassClassifications, IReadOnlyDictionary<string, bool> xPropertyDefinitions, IReadOnlyDictionary<string, object> xProperties, ISet<string> userVisibilityIdentityIds = null)
    {
      ItemProperties = props;
      ItemXClassClassifications = xClassClassifications;
      ItemXPropertyDefinitions = xPropertyDefinitions;
      ItemXProperties = xProperties;
      UserVisibilityIdentityIds = userVisibilityIdentityIds;
    }
  }
}
