namespace Aras.ConversionFramework.Models
{
    /// <summary>
    ///     A kind of converter that conversion servers offer and conversion rules ask for.
    /// </summary>
    public class ConverterType : ItemContext
    {
        public ConverterType()
            : base("ConverterType")
        {
        }

        public string Name
        {
            get { return GetProperty("name"); }
        }
    }
}
