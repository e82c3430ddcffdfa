/*
 * Serializable ItemPropertyInfo subtype that adds only a constructor forwarding its descriptor.
 */
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class IdSystemPropertyInfo : ItemPropertyInfo
  {
    public IdSystemPropertyInfo(PropertyInfoDescriptor descriptor)
      : base(descriptor)
    {
    }
  }
}
