/*
 * Serializable ItemPropertyInfo subtype that forwards its descriptor to the base and declares the
 * FakedDataSource constant.
 */
using System;

namespace Aras.Server.Core
{
  [Serializable]
  internal class DataSourceSystemPropertyInfo : ItemPropertyInfo
  {
    internal const string FakedDataSource = "00000000000000000000000000000000";

    public DataSourceSystemPropertyInfo(PropertyInfoDescriptor descriptor)
      : base(descriptor)
    {
    }
  }
}
