/*
 * Serializable ItemPropertyInfo subtype with no members of its own beyond a constructor that
 * forwards its descriptor.
 */
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class CurrentStateSystemPropertyInfo : ItemPropertyInfo
  {
    public CurrentStateSystemPropertyInfo(PropertyInfoDescriptor descriptor)
      : base(descriptor)
    {
    }
  }
}
