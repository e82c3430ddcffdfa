namespace Aras.ConversionFramework.Converter
{
    using Aras.ConversionFramework.Models;
    using Aras.IOM;

    /// <summary>
    ///     What a converter gets for one task: the connection to the server, the task and a folder
    ///     of its own for temporary files.
    /// </summary>
    public class ConversionContext
    {
        public ConversionContext(IServerConnection connection, ConversionTask conversionTask, string conversionTempFolder)
        {
            Connection = connection;
            ConversionTask = conversionTask;
            ConversionTempFolder = conversionTempFolder;
        }

        public IServerConnection Connection { get; private set; }

        public ConversionTask ConversionTask { get; private set; }

        public string ConversionTempFolder { get; private set; }
    }
}
