/*
 * Serves license consumption and license administration for sessions. ConsumeLicense looks up
 * every entry of a feature in the lazily created feature tree. It first returns a license the
 * current session already holds anywhere along those entries' ancestor chains. Otherwise it walks
 * the same chains validating cached licenses and records the first valid one against the session
 * in the shared license storage, reducing any collected failures to one exception. Tree retrieval
 * and update, license import and server info each start with a superuser check, and license
 * objects are rebuilt from the license cache on every lookup rather than kept here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
  /// <summary>
  /// Provides high-level access to feature tree file.
  /// </summary>
  internal class LicenseManager : ILicenseManager
  {
    private readonly Core.ArasSession.IActiveUsersCountQuery _activeUsersCountQuery;
    private readonly IDelete _deleteItem;
    private readonly IErrorLookup _errorLookup;
    private readonly IAddItem _addItemProxy;
    private IFeatureTree _featureTree;
    private readonly IVariables _innovatorVariables;
    private readonly IInnovatorSession _innovatorSession;
    private readonly IDatabase _database;
    private readonly ILicenseStorage _licenseStorage;
    private readonly ILogonUserInfo _logonUserInfo;
    private readonly IServerEnvironment _serverEnvironment;
    private readonly ISecurityPermissions _secPermissions;
    private readonly ICacheFeatureLicense _cacheFeatureLicense;

    /// <summary>
    /// Created on first access with parsing enabled, then reused by this manager; the setter lets a
    /// caller substitute another tree.
    /// </summary>
    internal IFeatureTree FFeatureTree
    {
      get
      {
        return this._featureTree ?? (this._featureTree = FeatureTree.CreateFeatureTree(true, this._errorLookup));
      }
      set
      {
         this._featureTree = value;
      }
    }

    /// <summary>
    /// Releases all consumed licenses related to specified session id.
    /// </summary>
    /// <param name="sessionId">The session id.</param>
    public void ReleaseAllLicensesConsumedInSpecificSession(string sessionId)
    {
      this._licenseStorage.ReleaseAllLicenses(sessionId);
    }

    /// <summary>
    /// Gets the feature tree.
    /// </summary>
    /// <returns>Feature tree.</returns>
    public string GetFeatureTree()
    {
      // The superuser check runs before any file access, and the returned text is the decrypted
      // tree XML.
      this._secPermissions.ThrowErrorIfNotSuperUser(this._errorLookup, "GetFeatureTree", true);
      return this.FFeatureTree.GetEncryptedFeatureTree().OuterXml;
    }

    /// <summary>
    /// Updates the feature tree.
    /// </summary>
    /// <param name="encryptedFeatureTree">The feature file.</param>
    public void UpdateFeatureTree(string encryptedFeatureTree)
    {
      this._secPermissions.ThrowErrorIfNotSuperUser(this._errorLookup, "UpdateFeatureTree", true);

      // Null and empty both raise ArgumentNullException; whitespace-only text passes on to
      // decryption, which rejects it.
      if (string.IsNullOrEmpty(encryptedFeatureTree))
      {
        throw new ArgumentNullException("encryptedFeatureTree");
      }

      // Requested with parsing disabled because only the file write is needed.
      var featureTree = FeatureTree.CreateFeatureTree(false, this._errorLookup);
      featureTree.UpdateFeatureTree(encryptedFeatureTree);
    }

    /// <summary>
    /// Imports the feature license.
    /// </summary>
    /// <param name="encryptedFeatureLicense">The encrypted feature license.</param>
    public void ImportFeatureLicense(string encryptedFeatureLicense)
    {
      this._secPermissions.ThrowErrorIfNotSuperUser(this._errorLookup, "ImportFeatureLicense", true);
      // Decryption throws for blank or undecryptable input before anything is deleted.
      var xmlFeature = FeatureLicense.DecryptLicense(encryptedFeatureLicense, this._errorLookup);

      var id = BaseXml.GetNodeElement(xmlFeature, "id");
      var activationKey = BaseXml.GetNodeElement(xmlFeature, "activation_key");

      var deleteDoc = BaseXml.CreateNewXMLDocument();
      var addDoc = BaseXml.CreateNewXMLDocument();

      deleteDoc.LoadXml("<Item type='Feature License' action='delete' />");
      // Existing items with the same activation key are deleted first, so importing a license
      // whose key is already stored replaces that record. Single quotes are doubled inside the
      // where clause, and a missing key becomes an empty string.
      deleteDoc.DocumentElement.SetAttribute("where", "activation_key='" + (activationKey ?? string.Empty).Replace("'", "''") + "'");
      this._deleteItem.DeleteItem(deleteDoc);

      addDoc.LoadXml("<Item type='Feature License' action='add'/>");
      // The new item keeps the license's own id, and license_data holds the encrypted text exactly
      // as given.
      addDoc.DocumentElement.SetAttribute("id", id);
      XmlItem.SetItemProperty(addDoc.DocumentElement, "license_data", encryptedFeatureLicense);
      // Every decrypted element with non-empty text becomes a property of the same name, so an
      // empty element leaves that property unset; for example, <feature>X</feature> sets property
      // feature to X.
      foreach (XmlNode childNode in xmlFeature.ChildNodes)
      {
        var nodeValue = childNode.InnerText;
        if (!string.IsNullOrEmpty(nodeValue))
        {
          XmlItem.SetItemProperty(addDoc.DocumentElement, childNode.Name, nodeValue);
        }
      }

      XmlDocument innovatorSoapResults = BaseXml.CreateNewXMLDocument();
      _addItemProxy.AddItem(addDoc, innovatorSoapResults);
      // A fault anywhere in the add response is raised as an InnovatorServerException built from
      // that response.
      if (Soap.HasAnyFault(innovatorSoapResults))
      {
        throw new InnovatorServerException(innovatorSoapResults);
      }
    }

    /// <summary>
    /// Validates the given license.
    /// </summary>
    /// <param name="license">The license.</param>
    /// <returns></returns>
    /// <exception cref="T:System.NotSupportedException">Always.</exception>
    public string Validate(string license)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Gets the features consumed in current session.
    /// </summary>
    /// <param name="arasSessionId">The Aras session id.</param>
    /// <returns>list of features consumed by current session.</returns>
    /// <exception cref="T:System.ArgumentNullException">arasSessionId</exception>
    public IEnumerable<IFeature> GetConsumedFeatures(string arasSessionId)
    {
      // A null or empty session id raises ArgumentNullException, and a session with no storage
      // entry yields an empty sequence.
      if (string.IsNullOrEmpty(arasSessionId))
      {
        throw new ArgumentNullException("arasSessionId");
      }

      List<LicenseInfo> licensesList;

      if (!this._licenseStorage.TryGetLicenses(arasSessionId, out licensesList))
      {
        return Enumerable.Empty<IFeature>();
      }

      // Each consumed license maps to the first tree entry with its feature name. ToList runs the
      // lookups now, so an unknown name throws FeatureNotFoundException from this call rather than
      // during later enumeration.
      return licensesList.Select(l => l.FeatureName)
        .Select(GetFeatureByName).ToList();
    }

    internal IFeature GetFeatureByName(string name)
    {
      var feature = this.FFeatureTree.GetFeatureEntries(name);
      // Index 0 is the entry met first in the tree's parse order.
      if (feature == null || feature.Count == 0)
      {
        throw FeatureNotFoundException.Create(this._errorLookup, name);
      }

      return feature[0];
    }

    /// <summary>
    /// Validates the given license, registers it for current session and return it Id.
    /// </summary>
    /// <param name="featureName">Name of the feature.</param>
    /// <returns></returns>
    public string ConsumeLicense(string featureName)
    {
      if (string.IsNullOrEmpty(featureName))
      {
        throw new ArgumentNullException("featureName");
      }

      // A feature can sit at several places in the tree, and each place has its own ancestor chain
      // to search.
      var featureEntries = this.FFeatureTree.GetFeatureEntries(featureName);
      if (featureEntries == null || featureEntries.Count == 0)
      {
        throw FeatureNotFoundException.Create(_errorLookup, featureName);
      }

      // First pass: reuse a license the current session already holds for this feature, or for an
      // ancestor up to an explicit-activation boundary, so a repeated request consumes nothing
      // new.
      foreach (var featureEntry in featureEntries)
      {
        var consumedLicenseWithinFeatureTree = GetAlreadyConsumedLicenseInFeatureTree(featureEntry);
        if (!string.IsNullOrEmpty(consumedLicenseWithinFeatureTree))
        {
          return consumedLicenseWithinFeatureTree;
        }
      }

      var exceptions = new List<FeatureLicenseValidationException>();
      // Second pass: entries are tried in tree order and the first valid license wins. Validation
      // failures from all entries collect in one list.
      foreach (var featureEntry in featureEntries)
      {
        var licenseWithinSingleFeature = ConsumeLicenseInternal(featureEntry, exceptions);
        if (!string.IsNullOrEmpty(licenseWithinSingleFeature))
        {
          return licenseWithinSingleFeature;
        }
      }

      // If any license failed validation, one chosen failure is thrown; if none did, no license
      // was found for the feature or its ancestors.
      if (exceptions.Count > 0)
      {
        throw GetSuitableException(exceptions);
      }
      else
      {
        throw FeatureHasNoLicensesException.Create(_errorLookup, featureName);
      }
    }

    /// <summary>
    /// Gets the suitable exception from list of exceptions.
    /// </summary>
    /// <param name="exceptionsList">The exceptions list.</param>
    /// <returns></returns>
    internal static FeatureLicenseValidationException GetSuitableException(List<FeatureLicenseValidationException> exceptionsList)
    {
      // With no expired failure, the first recorded failure is returned, which comes from the
      // first license that failed.
      if (!exceptionsList.Any(x => x is FeatureLicenseExpiredException))
      {
        return exceptionsList.First();
      }

      // Among expired failures, the one with the latest expiration date wins; for example, with
      // licenses that expired ten days ago and two days ago, the one from two days ago is
      // reported. Callers pass only a non-empty list, since First would throw on an empty one.
      return exceptionsList.Where(x => x is FeatureLicenseExpiredException).OrderByDescending(
        x => ((ExpiredLicenseDetails)x.FailedDetails).ExpirationDate).First();
    }

    /// <summary>
    /// logic for consuming license from single feature but its parent.
    /// </summary>
    /// <param name="feature">Feature name to consume from.</param>
    /// <param name="exceptions">The exceptions list.</param>
    /// <returns>The id of consumed license. Null if nothing was found.</returns>
    /// <exception cref="T:Aras.Server.Core.LicenseWasNotConsumedException">Session id is empty.</exception>
    internal string ConsumeLicenseInternal(IFeature feature, List<FeatureLicenseValidationException> exceptions)
    {
      // Walks from the given entry up through its parents, checking each feature's licenses. For a
      // tree Root > A > B where B is requested and no flags are set, the order is B, then A, then
      // Root.
      do
      {
        var featureLicenseList = GetFeatureLicenses(feature.Name);
        foreach (var featureLicense in featureLicenseList)
        {
          try
          {
            // IsValid either returns true or throws, so a failing license lands in the catch below
            // and the loop moves on to the next license.
            if (featureLicense.IsValid())
            {
              //Consume
              var sessionId = this.GetSessionId();
              // A license is recorded only against a non-empty session id; without one,
              // LicenseWasNotConsumedException is thrown.
              if (string.IsNullOrEmpty(sessionId))
              {
                throw new LicenseWasNotConsumedException("Session id cannot be null.");
              }

              var licenseInfo = new LicenseInfo(featureLicense.Id, featureLicense.FeatureName);

              // The id and feature name stored here are what IsLicenseAlreadyConsumed and
              // GetConsumedFeatures later read back for this session.
              this._licenseStorage.ConsumeLicense(sessionId, licenseInfo);
              return featureLicense.Id;
            }
          }
          catch (FeatureLicenseValidationException ex)
          {
            exceptions.Add(ex);
          }
        }

        // An explicit-activation feature stops the walk after its own licenses, so no ancestor's
        // license covers it.
        if (feature.IsRequiredExplicitActivation)
        {
          break;
        }

        feature = feature.ParentFeature;
      }
      while (feature != null);

      return null;
    }

    /// <summary>
    /// Gets the already consumed license in feature tree.
    /// </summary>
    /// <param name="feature">The feature node.</param>
    /// <returns>Returns license id that was consumed or Null if not.</returns>
    private string GetAlreadyConsumedLicenseInFeatureTree(IFeature feature)
    {
      // When the storage holds no licenses for any session, there is nothing to find, and building
      // license objects is skipped.
      if (this._licenseStorage.IsEmpty())
      {
        return null;
      }

      do
      {
        // Licenses are built without restrictions here, so ownership is checked without validating
        // the license again.
        var featureLicenseList = GetInfoLicenses(feature.Name);
        foreach (var featureLicense in featureLicenseList)
        {
          if (IsLicenseAlreadyConsumed(featureLicense.Id))
          {
            return featureLicense.Id;
          }
        }

        if (feature.IsRequiredExplicitActivation)
        {
          break;
        }

        feature = feature.ParentFeature;
      }
      while (feature != null);

      return null;
    }

    /// <summary>
    /// Determines whether license already consumed.
    /// </summary>
    /// <param name="licenseId">The license id.</param>
    /// <returns>
    ///   <c>true</c> if current session contains license in consumed licenses; otherwise <c>false</c>.
    /// </returns>
    private bool IsLicenseAlreadyConsumed(string licenseId)
    {
      // Uses the current session id, not one passed in. A session absent from storage counts as
      // holding nothing.
      var sessionId = this.GetSessionId();

      List<LicenseInfo> consumedLicenses;

      if (!this._licenseStorage.TryGetLicenses(sessionId, out consumedLicenses))
      {
        return false;
      }

      // Ids are compared ordinally against each license recorded for the session.
      return consumedLicenses.Any(featureLicense => String.Equals(licenseId, featureLicense.Id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Decrypts the feature license or tree.
    /// </summary>
    /// <param name="encryptedData">The encrypted data.</param>
    /// <returns></returns>
    internal static XmlDocument Decrypt(string encryptedData)
    {
      XmlDocument doc = BaseXml.CreateNewXMLDocument();
      // Public-key decryption followed by XML parsing. Either step can throw, and
      // FeatureLicense.DecryptLicense and FeatureTree turn such failures into their own decrypt
      // exceptions.
      string decryptedData = CryptoManager.GetCryptoManager().DecryptWithPublicKey(encryptedData);
      doc.LoadXml(decryptedData);
      return doc;
    }

    /// <summary>
    /// Gets the feature licenses.
    /// </summary>
    /// <param name="featureName">Name of the feature.</param>
    /// <returns>List of licenses attached to feature with given Feature name.</returns>
    internal IEnumerable<IFeatureLicense> GetFeatureLicenses(string featureName)
    {
      // The returned licenses carry their full restriction lists, ready for IsValid.
      return GetFeatureLicensesInternal(featureName, true);
    }

    private IEnumerable<LicenseInfo> GetInfoLicenses(string featureName)
    {
      var licences = GetFeatureLicensesInternal(featureName, false);
      // Copies only the id and feature name, since the caller only compares ids.
      var infoLicences = new List<LicenseInfo>(licences.Count);
      foreach (var lic in licences)
      {
        infoLicences.Add(new LicenseInfo(lic.Id, lic.FeatureName));
      }

      return infoLicences;
    }

    private ICollection<IFeatureLicense> GetFeatureLicensesInternal(string featureName, Boolean WithRestrictions)
    {
      Dictionary<string, IFeatureLicense> featureLicenses = new Dictionary<string, IFeatureLicense>();

      // A new FeatureLicense is built, and therefore decrypted, for each cached record on every
      // call; nothing is kept between calls.
      foreach (var licenseByTypeOfLicense in this._cacheFeatureLicense.GetLicenses(featureName))
      {
        // Passing a null database object is what leaves the license without restrictions.
        var newLicense = new FeatureLicense(
          WithRestrictions ? this._database.InnDatabase: null,
          this._innovatorVariables,
          this._errorLookup,
          this._licenseStorage,
          this._serverEnvironment,
          this._activeUsersCountQuery,
          this._logonUserInfo,
          licenseByTypeOfLicense);

        // Two records with the same decrypted activation key make the whole lookup fail rather
        // than return either one.
        if (!featureLicenses.TryAdd(newLicense.ActivationKey, newLicense))
        {
          throw FeatureLicenseIsNotUniqueException.Create(this._errorLookup,
            new FailedItemDetails("Property", CriteriaType.Name, newLicense.FeatureName));
        }

        // The decrypted feature name must equal the requested name exactly; otherwise a record
        // listed under another feature would be accepted.
        if (!String.Equals(featureName, newLicense.FeatureName, StringComparison.Ordinal))
        {
          throw FeatureLicenseVerificationException.Create(this._errorLookup, new FailedLicenseDetails(newLicense, "FeatureName"));
        }
      }

      // The values come from a dictionary keyed by activation key, whose enumeration order is not
      // defined by its contract.
      return featureLicenses.Values;
    }

    private string GetSessionId()
    {
      return this._innovatorSession.ArasSessionId;
    }

    public string GetServerInfo()
    {
      // Superuser only. The returned text is a run of sibling elements with no enclosing root.
      this._secPermissions.ThrowErrorIfNotSuperUser(this._errorLookup, "GetServerInfo", true);

      var frameworkLicenseKey = this._innovatorVariables.GetFrameworkLicenseKey();
      var serverName = this._serverEnvironment.GetServerName();
      var serverLocale = this._serverEnvironment.GetServerLocale();
      var licenseMACAddress = License.LicenseMacAddress;
      var innovatorDatabase = this._database.InnDatabase;
      var databaseServerName = innovatorDatabase.DatabaseServerName;
      var databaseEngineEdition = innovatorDatabase.EngineEdition;

      // The element names match those FeatureLicense reads for its framework key, server name, MAC
      // address and database edition restrictions, and the values are inserted as they are.
      return
        $"<framework_license_key>{frameworkLicenseKey}</framework_license_key>"
        + $"<innovator_server_name>{serverName}</innovator_server_name>"
        + $"<innovator_server_locale>{serverLocale}</innovator_server_locale>"
        + $"<mac_address>{licenseMACAddress}</mac_address>"
        + $"<database_server_name>{databaseServerName}</database_server_name>"
        + $"<database_engine_edition>{databaseEngineEdition}</database_engine_edition>";
    }

    public LicenseManager(IAddItem addItem,
      Core.ArasSession.IActiveUsersCountQuery activeUsersCountQuery,
      IDelete deleteItem,
      IErrorLookup errorLookup,
      IDatabase db,
      IServerEnvironment serverEnvironment,
      IInnovatorSession session,
      IVariables variables,
      ILogonUserInfo logonUserInfo,
      ISecurityPermissions secPermissions,
      ILicenseStorage licenseStorage, ICacheFeatureLicense cacheLicenseList
    )
    {
      // Only stores the dependencies; the feature tree is created on first use through
      // FFeatureTree.
      this._activeUsersCountQuery = activeUsersCountQuery;
      this._addItemProxy = addItem;
      this._deleteItem = deleteItem;
      this._errorLookup = errorLookup;
      this._database = db;
      this._serverEnvironment = serverEnvironment;
      this._innovatorSession = session;
      this._innovatorVariables = variables;
      this._secPermissions = secPermissions;
      this._licenseStorage = licenseStorage;
      this._logonUserInfo = logonUserInfo;
      this._cacheFeatureLicense = cacheLicenseList;
    }
  }
}
