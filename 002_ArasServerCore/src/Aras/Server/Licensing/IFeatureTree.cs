using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Licensing
{
    /// <summary>
    /// Outline of a  structure IFeatureTree that specifies the list of available features 
    /// </summary>
    internal interface IFeatureTree
    {
        /// <summary>
        /// Returns all feature entries that match a feature name.
        /// </summary>
        List<IFeature> GetFeatureEntries(string featureName);

        /// <summary>
        /// Gives the feature tree in encrypted form as XML.
        /// </summary>
        XmlDocument GetEncryptedFeatureTree();

        /// <summary>
        /// Replaces the feature tree with the encrypted tree given as a string.
        /// </summary>
        void UpdateFeatureTree(string encryptedFeatureTree);
    }
}
