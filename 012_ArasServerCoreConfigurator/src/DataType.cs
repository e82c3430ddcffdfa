/*
 * Value kinds a Variable can hold; its Enum must match once one is fixed.
 */
namespace Aras.Server.Core.Configurator
{
    public enum DataType
    {
        String,
        Int,
        DateTime
    }
}
