namespace Aras.Server.Core
{
    /// <summary>
    /// Creates the database command parameter for a condition value.
    /// </summary>
    internal interface IConditionParameterFactory
    {
        InnovatorDBCommandParameter Create(InnovatorDataType dataType, object value);
    }
}
