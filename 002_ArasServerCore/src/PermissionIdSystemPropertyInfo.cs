/*
 * Serializable ItemPropertyInfo subtype that only forwards its descriptor to the base constructor.
 */
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class PermissionIdSystemPropertyInfo : ItemPropertyInfo
  {
    public PermissionIdSystemPropertyInfo(PropertyInfoDescriptor descriptor)
      : base(descriptor)
    {
    }
  }
}
