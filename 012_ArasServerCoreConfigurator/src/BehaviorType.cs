/*
 * Cardinality modes carried by Variable.BehaviorType; a Variable defaults to ExactlyOne.
 */
namespace Aras.Server.Core.Configurator
{
    public enum BehaviorType
    {
        AtLeastOne,
        AtMostOne,
        ExactlyOne
    }
}
