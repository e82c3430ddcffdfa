/*
 * Renders an ExpressionBase tree as a string.
 */
namespace Aras.Server.Core.Configurator
{
    public interface IStringNotationConverter
    {
        string ConvertExpressionToStringNotation(ExpressionBase expression);
    }
}
