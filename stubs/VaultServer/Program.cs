// Starts the vault server stand-in at the address that the server's InnovatorServerConfig.xml names
// (its VaultServer element); "convert TASK.xml USER PASSWORD" runs the conversion example instead.
using System.Xml;

namespace Stubs.Vault;

internal static class Program
{
    private static int Main(string[] args)
    {
        var config = new XmlDocument { XmlResolver = null };
        config.Load(Path.Combine(AppContext.BaseDirectory, "InnovatorServerConfig.xml"));
        var vault = (XmlElement)config.SelectSingleNode("/Innovator/VaultServer")!;
        string serverUrl = vault.GetAttribute("server");
        if (args.Length == 4 && args[0] == "convert")
        {
            try
            {
                string database = ((XmlElement)config.SelectSingleNode("/Innovator/DB-Connection")!).GetAttribute("database");
                ConversionExample.Run(args[1], serverUrl, database, args[2], args[3]);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        VaultServerStandIn.Create(new Uri(vault.GetAttribute("url")), Path.Combine(AppContext.BaseDirectory, vault.GetAttribute("folder")), serverUrl).Run();
        return 0;
    }
}
