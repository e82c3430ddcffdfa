/*
 * Serializable PropertyInfo subtype that only hands its descriptor to the base.
 */
namespace Aras.Server.Core
{
	[System.Serializable]
	internal class BooleanPropertyInfo: PropertyInfo
	{
		public BooleanPropertyInfo(PropertyInfoDescriptor descriptor) : base(descriptor)
		{
		}
	}
}
