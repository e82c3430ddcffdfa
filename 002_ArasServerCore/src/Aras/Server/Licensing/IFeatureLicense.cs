using System.Collections.Generic;

namespace Aras.Server.Licensing
{
    /// <summary>
    /// Outline of a license token that specifies the list of included features by means of the IFeatures structure. 
    /// </summary>
    internal interface IFeatureLicense
    {
        /// <summary>
        /// Tells whether the license is currently valid.
        /// </summary>
        bool IsValid();

        /// <summary>
        /// A unique identifier for this license device.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Key used to activate the license.
        /// </summary>
        string ActivationKey { get; }

        /// <summary>
        /// Feature name
        /// </summary>
        string FeatureName { get; }

        /// <summary>
        /// Says what is done when the license ends.
        /// </summary>
        EnforcementMode EnforcementMode { get; }

        /// <summary>
        /// In the case of there is no restriction returns IsValid() instead of null
        /// </summary>
        IEnumerable<IRestriction> GetRestrictions();
    }
}
