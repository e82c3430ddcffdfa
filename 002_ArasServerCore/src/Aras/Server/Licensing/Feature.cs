/*
 * An immutable feature record: a name, a parent feature and whether the feature must be activated
 * explicitly, all fixed at construction.
 */
namespace Aras.Server.Licensing
{
    internal class Feature : IFeature
    {
        internal Feature(string name, IFeature parentFeature, bool isRequiredExplicitActivation)
        {
            Name = name;
            ParentFeature = parentFeature;
            IsRequiredExplicitActivation = isRequiredExplicitActivation;
        }

        public string Name { get; }
        public bool IsRequiredExplicitActivation { get; }
        public IFeature ParentFeature { get; }
    }
}
