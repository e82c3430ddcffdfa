// Stand-in for the conversion server's part in a conversion task (the other side of the server's
// ConversionServiceClient): for the task it is given, it takes the converter that the task's rule
// names from the converters' configuration, and runs it on a connection to the server.
using Aras.ConversionFramework.Converter;
using Aras.ConversionFramework.Models;
using Aras.IOM;

namespace Stubs.Vault;

internal static class ConversionExample
{
    /// <summary>
    /// Converts the task whose AML is in taskFile, as the user on the server at serverUrl, and
    /// writes the ids of the files made.
    /// </summary>
    internal static void Run(string taskFile, string serverUrl, string database, string userName, string password)
    {
        var connection = new HttpServerConnection(serverUrl, database, userName, password, null, null);
        ItemContext.AssertItem(connection.Login());
        Item taskItem = new Innovator(connection).newItem();
        taskItem.loadAML(File.ReadAllText(taskFile));
        var task = new ConversionTask { Item = taskItem };
        string converterName = task.Rule.ConverterType.Name;
        string converterClass = ConversionConfigurationManager.GetInstance().GetConverterConfiguration().AppSettings.Settings[converterName]?.Value
            ?? throw new InvalidOperationException("No converter is configured for " + converterName + ".");
        var converter = (IConverter)Activator.CreateInstance(Type.GetType(converterClass, true))!;
        string tempFolder = Directory.CreateTempSubdirectory("conversion").FullName;
        try
        {
            foreach (FileConversionResult result in converter.Convert(new ConversionContext(connection, task, tempFolder)))
            {
                Console.WriteLine(result.FileId + " " + result.Status);
            }
        }
        finally
        {
            (converter as IDisposable)?.Dispose();
        }
    }
}
