using System;
using System.Reflection;

namespace Aras.Server.Licensing
{
  /// <summary>
  /// Factory of License Managers.
  /// </summary>
  internal sealed class LicenseManagerFactory
  {
    /// <summary>
    /// Prevents a default instance of the <see cref="Aras.Server.Licensing.LicenseManagerFactory"/> class from being created.
    /// </summary>
    private LicenseManagerFactory()
    {
    }

    /// <summary>
    /// Creates an instance of the object specified by ActiveX.
    /// </summary>
    /// <param name="type">The object type</param>
    /// <returns />
    internal static ILicenseManager CreateInstance(Type type)
    {
      // The type must have a public Validate(string) that returns string; other members are not
      // checked.
      var initMethodInfo = type.GetMethod("Validate", new[] { typeof(string) });
      if (initMethodInfo == null || initMethodInfo.ReturnType != typeof(string))
      {
        throw new NotSupportedException("Type " + type.FullName + " doesn't implement string Validate(string license) method.");
      }

      return new LicenseManagerWrapper(initMethodInfo);
    }
  }
}
