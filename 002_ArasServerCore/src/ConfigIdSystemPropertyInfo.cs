/*
 * Serializable ItemPropertyInfo subtype that only passes its descriptor to the base constructor.
 */
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class ConfigIdSystemPropertyInfo : ItemPropertyInfo
  {
    public ConfigIdSystemPropertyInfo(PropertyInfoDescriptor descriptor)
      : base(descriptor)
    {
    }
  }
}
