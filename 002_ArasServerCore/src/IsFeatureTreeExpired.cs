using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core;

/// <summary>
///   Reports whether the feature-tree license configuration has expired.
/// </summary>
/// <remarks>
///   Sets the Result element to a boolean value indicating whether the feature-tree license
///   configuration is older than the configured update period.
/// </remarks>
internal class IsFeatureTreeExpired : IInternalMethod
{
  /// <summary>
  /// The configuration file is read only once per process, on first use, and then shared by all
  /// instances.
  /// </summary>
  private static readonly Lazy<System.Configuration.Configuration> Configuration = new(ReadConfiguration);
  private readonly IErrorLookup _errorLookup;

  /// <summary>
  ///   Initializes a new instance of the <see cref="IsFeatureTreeExpired" /> class.
  /// </summary>
  /// <param name="errorLookup">The <see cref="IErrorLookup" /> service.</param>
  public IsFeatureTreeExpired(IErrorLookup errorLookup)
  {
    _errorLookup = errorLookup;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    outDom.SelectSingleNode("//Result").InnerText = IsExpired().ToString();
  }

  internal bool IsExpired()
  {
    var featureTreeConfigurationSection = (Server.Configuration.FeatureTreeConfigurationSection)Configuration.Value.GetSection("FeatureTree");
    // Defaults to 7 days when there is no FeatureTree section; -1 turns the expiry check off.
    var updatePeriodDays = featureTreeConfigurationSection?.UpdatePeriodDays ?? 7;
    var isUpdateRequired = false;

    if (updatePeriodDays != -1) //Checking for task of updating license config file should be done or not
    {
      var fileInfo = new FeatureTree(_errorLookup).ConfigFilePathInfo;

      // A missing modified date counts as expired.
      if (fileInfo.modified_on is null)
      {
        isUpdateRequired = true;
      }
      else
      {
        var fileModifiedDate = Conversions.ToDate(fileInfo.modified_on);
        // Compares the date only; for example, a file modified on the 1st with 7 days is expired
        // from the 9th.
        isUpdateRequired = DateTime.Today > fileModifiedDate.AddDays(updatePeriodDays);
      }
    }

    return isUpdateRequired;
  }

  private static System.Configuration.Configuration ReadConfiguration()
  {
    // The config file is looked up in the parent of the application base directory.
    var pathToRootWebConfig = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "InnovatorServer.config"));
    var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = pathToRootWebConfig };

    return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
  }
}
