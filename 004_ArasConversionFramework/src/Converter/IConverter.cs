namespace Aras.ConversionFramework.Converter
{
    using System.Collections.Generic;

    /// <summary>
    ///     A converter that a conversion server runs for a task: it converts what the task names and
    ///     returns the files it made.
    /// </summary>
    public interface IConverter
    {
        IList<FileConversionResult> Convert(ConversionContext context);
    }
}
