namespace Aras.Server.Core
{
    internal interface IConditionParameterFactory
    {
        InnovatorDBCommandParameter Create(InnovatorDataType dataType, object value);
    }
}
