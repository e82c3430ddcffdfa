namespace Aras.Server.Licensing
{
    /// <summary>
    /// IFeature determines included features for a license and the installation dependencies. 
    /// </summary>
    internal interface IFeature
    {
        /// <summary>
        /// The name of the Feature.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// If the feature requires explicit activation from the vendor 
        /// </summary>
        bool IsRequiredExplicitActivation { get; }

        /// <summary>
        /// Returns a reference to the parent feature of this feature
        /// </summary>
        IFeature ParentFeature { get; }
    }
}
