/*
 * Adds an id and a display name to a Constant<T>. The base type check still applies. The value is
 * exposed untyped, and SetValue throws if the object cannot be cast to T.
 */
namespace Aras.Server.Core.Configurator
{
    public class NamedConstant<T> : Constant<T>, INamedConstant
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public NamedConstant(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public object GetValue()
        {
            return Value;
        }

        public void SetValue(object value)
        {
            Value = (T)value;
        }
    }
}
