namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Named Constant.
    /// </summary>
    /// <typeparam name="T">Can be Int, String or DateTime only</typeparam>
    public class NamedConstant<T> : Constant<T>, INamedConstant
    {
        /// <summary>
        /// Id property of named constant
        /// </summary>
        public string Id { get; set; }
        
        /// <summary>
        /// Name property of named constant
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Creates new instance with specified Id and Value
        /// </summary>
        /// <param name="id">Id property of named constant</param>
        /// <param name="name">Name property of named constant</param>
        public NamedConstant(string id, string name)
        {
            // The value is left at default(T) until it is set, and the base constructor has
            // already checked T.
            this.Id = id; this.Name = name;
        }

        /// <summary>
        /// Returns underlying value of this named constant.
        /// </summary>
        /// <returns>Underlying value</returns>
        public object GetValue()
        {
            return this.Value;
        }

        /// <summary>
        /// Sets underlying value of this constant with some new value
        /// </summary>
        /// <param name="value">New underlying value for this named constant</param>
        public void SetValue(object value)
        {
            // The cast throws InvalidCastException when the value is not a T, so for an int
            // constant a long value fails.
            this.Value = (T)value;
        }
    }
}
