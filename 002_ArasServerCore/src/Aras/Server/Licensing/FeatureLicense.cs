/*
 * Turns one encrypted feature license record into a license object that can be checked. The
 * constructor decrypts the license payload with DecryptLicense. It then requires the decrypted id,
 * feature, activation_key and framework_license_key to match the plain values carried alongside
 * them. When a database object is supplied, it also builds an ordered list of restriction objects
 * from the remaining license elements. IsValid runs those restrictions in insertion order and
 * throws on the first one that fails, so callers learn about a failure through exceptions rather
 * than a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core;
using Aras.IOME.Licensing;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
  /// <summary>
  /// Represents feature license.
  /// </summary>
  [Serializable]
  internal class FeatureLicense : IFeatureLicense
  {
    private readonly string _frameworkLicenseKey;
    /// <summary>
    /// Filled only in the constructor. The order of the Add calls is the order in which IsValid
    /// checks restrictions, and the list stays empty when no database object is given.
    /// </summary>
    private readonly List<IRestriction> _restrictions;
    private readonly IErrorLookup _errorLookup;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:Aras.Server.Licensing.FeatureLicense"/> class.
    /// </summary>
    /// <param name="innovatorDatabase">Innovator database object.</param>
    /// <param name="innovatorVariables">innovatorVariables</param>
    /// <param name="errorLookup">errorLookup</param>
    /// <param name="licenseStorage">Consumed licenses prerequisites.</param>
    /// <param name="serverEnvironment">serverEnvironment</param>
    /// <param name="activeUsersCountQuery">activeUsersCountQuery</param>
    /// <param name="logonUserInfo">logonUserInfo</param>
    /// <param name="licenseInfo">license info data</param>
    /// <exception cref="T:System.ArgumentException">license data is empty</exception>
    /// <exception cref="T:System.ArgumentNullException">licenseInfo</exception>
    internal FeatureLicense(
      IInnovatorDatabase innovatorDatabase,
      IVariables innovatorVariables,
      IErrorLookup errorLookup,
      ILicenseStorage licenseStorage,
      IServerEnvironment serverEnvironment,
      Core.ArasSession.IActiveUsersCountQuery activeUsersCountQuery,
      ILogonUserInfo logonUserInfo,
      FeatureLicenseInfo licenseInfo)
    {
      if (licenseInfo == null)
      {
        throw new ArgumentNullException("licenseInfo");
      }

      this._restrictions = new List<IRestriction>();

      this._errorLookup = errorLookup;

      // The plain id is passed to decryption only so that a decryption failure can name the
      // license record; a null id gives an error with no item details.
      string id = null;
      if (licenseInfo.Id != null)
        {
          id = licenseInfo.Id;
        }

      // Throws ArgumentException for blank data and a decrypt exception for anything that fails to
      // decrypt, before any property is set.
      var xmlFeature = DecryptLicense(licenseInfo.LicenseData, this._errorLookup, id);

      this.Id = BaseXml.GetNodeElement(xmlFeature, "id");
      this.FeatureName = BaseXml.GetNodeElement(xmlFeature, "feature");
      this.ActivationKey = BaseXml.GetNodeElement(xmlFeature, "activation_key");
      this._frameworkLicenseKey = BaseXml.GetNodeElement(xmlFeature, "framework_license_key");

      // Each decrypted value must equal its plain counterpart exactly, and the first mismatch
      // throws a verification exception naming that element, so later properties are not compared.
      this.CheckThatPublicLicenseValueTheSameAsEncrypted(this.Id, licenseInfo.Id, "id");
      this.CheckThatPublicLicenseValueTheSameAsEncrypted(this.FeatureName, licenseInfo.FeatureName, "feature");
      this.CheckThatPublicLicenseValueTheSameAsEncrypted(this.ActivationKey, licenseInfo.ActivationKey, "activation_key");
      this.CheckThatPublicLicenseValueTheSameAsEncrypted(this._frameworkLicenseKey, licenseInfo.FrameworkLicenseKey, "framework_license_key");

      // Set unconditionally, so IsValid always treats a failed restriction as an error.
      this.EnforcementMode = EnforcementMode.Error;

      // GetInfoLicenses in LicenseManager passes null here. That produces a license with id, name
      // and keys but no restrictions, so IsValid on it returns true without checking anything.
      if (innovatorDatabase != null)
      {
        this._restrictions.Add(new FrameworkLicenseKeyRestriction(this._frameworkLicenseKey, innovatorVariables));
        // Server name and MAC address restrictions are added only for licenses whose type is not
        // Verified; a Verified license skips both.
        if (innovatorVariables.GetLicenseType() != Enums.LicenseType.Verified)
        {
          var innovatorServerName = BaseXml.GetNodeElement(xmlFeature, "innovator_server_name");
          // A missing or empty innovator_server_name element adds no server name restriction.
          if (!String.IsNullOrEmpty(innovatorServerName))
          {
            this._restrictions.Add(new ServerNameRestriction(innovatorServerName, serverEnvironment));
          }

          var licenseMACAddress = BaseXml.GetNodeElement(xmlFeature, "mac_address");
          // OfType<string> keeps only the string entries of whatever collection GetMacAddresses
          // returns.
          var serverMACAddresses = License.GetMacAddresses().OfType<string>();
          this._restrictions.Add(new ServerMacAddressRestriction(serverMACAddresses, licenseMACAddress));
        }

        this._restrictions.Add(new StartDateRestriction(BaseXml.GetNodeElement(xmlFeature, "start_date")));
        this._restrictions.Add(new ExpirationDateRestriction(BaseXml.GetNodeElement(xmlFeature, "expiration_date")));
        // Receives this license's id and the shared license storage, which
        // LicenseManager.ConsumeLicenseInternal also writes consumed licenses into.
        this._restrictions.Add(new ConcurrentUserCountRestriction(
          this.Id,
          BaseXml.GetNodeElement(xmlFeature, "concurrent_user_count"),
          licenseStorage));
        this._restrictions.Add(new TotalUserCountRestriction(
          activeUsersCountQuery,
          BaseXml.GetNodeElement(xmlFeature, "total_users")));
        var namedUserList = BaseXml.GetNodeElement(xmlFeature, "named_user_list");
        // A named user restriction is added only when the license lists named users; otherwise no
        // user check is made at this step.
        if (!String.IsNullOrEmpty(namedUserList))
        {
          this._restrictions.Add(new NamedUserListRestriction(logonUserInfo.ArasUser, namedUserList));
        }

        this._restrictions.Add(new DatabaseServerEngineEditionRestriction(
          innovatorDatabase,
          BaseXml.GetNodeElement(xmlFeature, "database_engine_edition")));
      }
    }

    internal void CheckThatPublicLicenseValueTheSameAsEncrypted(string expected, string actual, string propertyName)
    {
      // Ordinal comparison, so "ABC" and "abc" differ, and a null decrypted value matches only a
      // null public value.
      if (!string.Equals(expected, actual, StringComparison.Ordinal))
      {
        throw FeatureLicenseVerificationException.Create(this._errorLookup, new FailedLicenseDetails(this, propertyName));
      }
    }

    internal static XmlNode DecryptLicense(string licenseData, IErrorLookup errorLook)
    {
      return DecryptLicense(licenseData, errorLook, null);
    }

    internal static XmlNode DecryptLicense(string licenseData, IErrorLookup errorLook, string idLicense)
    {
      // Null, empty or whitespace-only data is rejected before decryption is attempted.
      if (string.IsNullOrWhiteSpace(licenseData))
      {
        throw new ArgumentException("Feature license cannot be empty.");
      }

      XmlDocument xmlDoc = null;
      try
      {
        xmlDoc = LicenseManager.Decrypt(licenseData);
      }
      catch (Exception)
      {
        // Any decryption or XML parse failure is replaced by a decrypt exception, so the original
        // error detail is not passed on. With an id, the error names the license by that id.
        if (idLicense != null)
          {
            throw FeatureLicenseDecryptException.Create(errorLook, new FailedItemDetails("Property", CriteriaType.Id, idLicense));
          }

        throw FeatureLicenseDecryptException.Create(errorLook, null);
      }

      // Callers read elements directly under the root, so the document wrapper is dropped here.
      return xmlDoc.DocumentElement;
    }

    /// <summary>
    /// Gets the activation key.
    /// </summary>
    public string ActivationKey { get; }

    /// <summary>
    /// Gets the name of the feature.
    /// </summary>
    public string FeatureName { get; }

    /// <summary>
    /// Gets the enforcement mode.
    /// </summary>
    public EnforcementMode EnforcementMode { get; }

    /// <summary>
    /// Get the collection of restrictions for current feature license.
    /// </summary>
    /// <returns>
    /// Enumerator for list of restrictions.
    /// </returns>
    public IEnumerable<IRestriction> GetRestrictions()
    {
      return this._restrictions;
    }

    /// <summary>
    /// Gets the id.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Checks whether current license is valid.
    /// </summary>
    /// <returns>Whether license is valid.</returns>
    /// <exception cref="T:Aras.Server.Licensing.FeatureLicenseValidationException">All validation exceptions are inherited from this class.</exception>
    public bool IsValid()
    {
      foreach (var restriction in GetRestrictions())
      {
        // Restrictions run in the order they were added, and the first incomplete one ends the
        // loop, so later restrictions are not evaluated.
        if (!restriction.Complete() && EnforcementMode == EnforcementMode.Error)
        {
          // An expiration failure gets its own exception carrying the restriction, which
          // GetSuitableException in LicenseManager later uses to pick the latest expiration date.
          var expirationDateRestriction = restriction as ExpirationDateRestriction;
          if (expirationDateRestriction != null)
          {
            throw FeatureLicenseExpiredException.Create(this._errorLookup, new ExpiredLicenseDetails(this, expirationDateRestriction));
          }

          throw FeatureLicenseValidationException.Create(this._errorLookup, new FailedLicenseDetails(this, restriction));
        }
      }

      // Reached only when every restriction completed, including when the list is empty; with the
      // mode always Error, the method never returns false.
      return true;
    }
  }
}
