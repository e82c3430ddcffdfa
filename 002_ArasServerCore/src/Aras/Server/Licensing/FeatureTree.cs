/*
 * Holds the feature hierarchy read from an encrypted tree file, together with a metadata file kept
 * next to it. CreateFeatureTree obtains an instance through the base class's cache under a fixed
 * key, with a file change monitor on the config files as its cache dependency. Parsing fills a
 * flat list of Feature objects, each linked to its parent, and GetFeatureEntries searches that
 * list by name. One static reader/writer lock orders all reads and writes of the two files across
 * instances: the constructor may create the metadata file, GetEncryptedFeatureTree reads the tree
 * file, and UpdateFeatureTree validates new content and then overwrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Aras.Server.Core;
using Aras.Web.Configuration;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
  /// <summary>
  /// Represents the Feature tree.
  /// </summary>
  internal class FeatureTree : ServerConfig, IFeatureTree
  {
    /// <summary>
    /// Static, so every instance shares one lock over the same files, including the separate
    /// instance that LicenseManager.UpdateFeatureTree requests.
    /// </summary>
    private static readonly ReaderWriterLockSlim RwLockXmlFile = new();

    internal FeatureTreeInfo ConfigFilePathInfo;

    private readonly string _pathFileConfig;
    /// <summary>
    /// Static and set by CreateFeatureTree just before the cache lookup. ParseXmlConfig() reads it,
    /// so the value from the latest CreateFeatureTree call applies to any instance parsed
    /// afterwards.
    /// </summary>
    private static bool _doParseOnInit;
    /// <summary>
    /// Flat list in depth-first pre-order: the root first, then each child followed by its own
    /// descendants. The same name can appear more than once.
    /// </summary>
    private readonly List<IFeature> _features = new();
    private readonly IErrorLookup _errorLookup;

    /// <summary>
    /// Initializes a new instance of the <see cref="T:FeatureTree"/> class.
    /// </summary>
    /// <exception cref="T:XmlSchemaValidationErrorException">The feature tree configuration file is invalid.</exception>
    internal FeatureTree(IErrorLookup errorLookup): base(Path.Combine("data", "FeatureTree.xml"))
    {
      this._pathFileConfig = GetAbsoluteConfigFilePath(Path.Combine("data", "FeatureTreeInfo.xml"));
      this._errorLookup = errorLookup;

      var featureConfigInfoSerializer = new XmlSerializer(typeof(FeatureTreeInfo));
      // The upgradeable read lock lets only one thread at a time run the check-then-create of the
      // metadata file, while plain readers can still enter. It is raised to a write lock only when
      // the file must be created.
      RwLockXmlFile.EnterUpgradeableReadLock();
      try
      {
        if (!File.Exists(this._pathFileConfig))
        {
          RwLockXmlFile.EnterWriteLock();
          try
          {
            this.ConfigFilePathInfo = new FeatureTreeInfo();
            SaveFeatureTreeConfig();
          }
          finally
          {
            RwLockXmlFile.ExitWriteLock();
          }
        }
        else
        {
          // Existing metadata is deserialized with DTD processing prohibited; a malformed file
          // makes the serializer throw out of the constructor.
          using (var fs = File.Open(this._pathFileConfig, FileMode.Open))
          using (var xmlReader = new XmlTextReader(fs) { DtdProcessing = DtdProcessing.Prohibit })
          {
            this.ConfigFilePathInfo = (FeatureTreeInfo)featureConfigInfoSerializer.Deserialize(xmlReader);
          }
        }
      }
      finally
      {
        RwLockXmlFile.ExitUpgradeableReadLock();
      }
    }

    internal static FeatureTree CreateFeatureTree(bool doParse, IErrorLookup errorLookup)
    {
      _doParseOnInit = doParse;

      // The error lookup is passed through to CreateNewInstance, which takes it as its first
      // parameter.
      return (FeatureTree)GetServerConfig("CachedServerFeatureTree", CreateNewInstance, errorLookup);
    }

    private static ServerConfig CreateNewInstance(params object[] parameters)
    {
      return new FeatureTree((IErrorLookup)parameters.First());
    }

    protected override void ParseXmlConfig()
    {
      // When the flag is false, nothing is decrypted or parsed and the feature list stays empty,
      // which suits callers that only write the file.
      if (_doParseOnInit)
      {
        XmlDocument xmlConfig = GetEncryptedFeatureTree();

        ParseXmlConfig(xmlConfig);
      }
    }

    protected override CacheItemPolicy GetCacheDependency()
    {
      List<string> filePathList = new List<string>();

      // Relative paths are made absolute for HostFileChangeMonitor, and a change to any listed
      // file invalidates the cached entry.
      foreach (string fileName in base.ConfigFilePathList)
      {
        filePathList.Add(Path.GetFullPath(fileName));
      }

      return new CacheItemPolicy
      {
        ChangeMonitors =
                {
                    new HostFileChangeMonitor(filePathList)
                }
      };
    }

    protected override void ParseXmlConfig(XmlDocument xmlConfig)
    {
      if (xmlConfig == null)
      {
        throw new ArgumentNullException("xmlConfig");
      }

      // Only the first Feature child of the document element is taken as the root. It has no
      // parent and never requires explicit activation.
      var rootNode = (XmlElement)xmlConfig.DocumentElement.SelectSingleNode("Feature");
      IFeature rootFeature = new Feature(rootNode.GetAttribute("name"), null, false);
      this._features.Add(rootFeature);

      ParseChildFeatures(rootNode, rootFeature);
    }

    private void ParseChildFeatures(XmlNode currentFeatureNd, IFeature currentFeature)
    {
      var allChildFeatures = currentFeatureNd.SelectNodes("Feature");

      for (int i = 0; i < allChildFeatures.Count; i++)
      {
        var child = (XmlElement)allChildFeatures[i];

        string featureName = child.GetAttribute("name");

        // Only the exact attribute value "1" counts. A missing attribute reads as an empty string
        // and gives false.
        bool isRequiresExplicitActivation =
          String.Equals(child.GetAttribute("requires_explicit_activation"), "1", StringComparison.Ordinal);
        IFeature feature = new Feature(featureName, currentFeature, isRequiresExplicitActivation);

        this._features.Add(feature);

        ParseChildFeatures(child, feature);
      }
    }

    /// <summary>
    /// Retrieves the collection of references to particular feature in feature tree.
    /// </summary>
    /// <param name="featureName">Name of feature.</param>
    /// <returns>Collection of features with given feature name.</returns>
    public List<IFeature> GetFeatureEntries(string featureName)
    {
      // Matches names ordinally and returns them in parse order, so index 0 is the entry met
      // first. A name not in the tree gives an empty list, not null.
      var features = new List<IFeature>(this._features.Count);

      features.AddRange(this._features.Where(x => String.Equals(x.Name, featureName, StringComparison.Ordinal)));
      return features;
    }

    public XmlDocument GetEncryptedFeatureTree()
    {
      RwLockXmlFile.EnterReadLock();
      try
      {
        //It is expected that the file contains only one encrypted string => read it in the string:
        string featureTreeData;

        // Reads the whole first config file as one string and decrypts it. The value returned is
        // the decrypted XML, despite the method name.
        using (var sr = new StreamReader(this.ConfigFilePathList.First()))
        {
          featureTreeData = sr.ReadToEnd();
        }

        return LicenseManager.Decrypt(featureTreeData);
      }
      catch (IOException)
      {
        // I/O failures keep their original exception, while every other failure, including bad
        // encrypted content, becomes a tree decrypt exception.
        throw;
      }
      catch (Exception)
      {
        throw FeatureTreeDecryptException.Create(this._errorLookup);
      }
      finally
      {
        RwLockXmlFile.ExitReadLock();
      }
    }

    public void UpdateFeatureTree(string encryptedFeatureTree)
    {
      //try to decrypt featureTreeData (since it is supposed to be encrypted)
      try
      {
        // Decryption here only checks that the input can be decrypted, and the result is
        // discarded. On failure the file is left untouched, because the write lock has not yet
        // been taken.
        LicenseManager.Decrypt(encryptedFeatureTree);
      }
      catch (Exception)
      {
        throw FeatureTreeDecryptException.Create(this._errorLookup);
      }

      RwLockXmlFile.EnterWriteLock();
      try
      {
        using (var sw = new StreamWriter(this.ConfigFilePathList.First()))
        {
          sw.Write(encryptedFeatureTree);
        }

        // DateTime.Today records the date with a zero time part, and the metadata is saved while
        // still under the write lock.
        this.ConfigFilePathInfo.modified_on = DateTime.Today;
        SaveFeatureTreeConfig();
      }
      finally
      {
        RwLockXmlFile.ExitWriteLock();
      }
    }

    private void SaveFeatureTreeConfig()
    {
      var featureTreeInfoSerializer = new XmlSerializer(typeof(FeatureTreeInfo));
      // FileMode.Create replaces any existing metadata file. Both callers hold the write lock when
      // they call this.
      using (var fs = File.Open(this._pathFileConfig, FileMode.Create))
      {
        featureTreeInfoSerializer.Serialize(fs, this.ConfigFilePathInfo);
      }
    }
  }
}
