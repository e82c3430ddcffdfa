/*
 * Keeps one shared instance, created when the type is first used, whose only job is to open the
 * converter configuration file. The file is opened again on every call and is not held between
 * calls.
 */
namespace Aras.ConversionFramework.Converter
{
    using System;
    using System.Configuration;
    using System.IO;

    /// <summary>
    ///     Opens the configuration of the converters: the file named by the setting
    ///     "ConverterConfigurationFile", or ConversionServer.config beside the program.
    /// </summary>
    public sealed class ConversionConfigurationManager
    {
        private const string DefaultFileName = "ConversionServer.config";

        private static readonly ConversionConfigurationManager Instance = new ConversionConfigurationManager();

        private ConversionConfigurationManager()
        {
        }

        public static ConversionConfigurationManager GetInstance()
        {
            return Instance;
        }

        public Configuration GetConverterConfiguration()
        {
            // A missing or empty setting falls back to the default file name in
            // AppContext.BaseDirectory.
            string fileName = ConfigurationManager.AppSettings["ConverterConfigurationFile"];
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.Combine(AppContext.BaseDirectory, DefaultFileName);
            }

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = fileName };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }
    }
}
