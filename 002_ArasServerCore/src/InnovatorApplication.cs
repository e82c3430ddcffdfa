/*
 * Builds a diagnostic XML report about the running server and exposes two error-reporting switches
 * read from server configuration. ServerInfoXmlDom creates a ServerInfo root and calls the Push
 * helpers in a fixed order to add licensing, software, directory, server and AppDomain sections,
 * each helper appending child elements to the node it is handed. Server variables come from the
 * request's IServerVariablesFeature, or from a Kestrel-based fallback filled from the HttpRequest
 * when the host supplies none. Each flag returns true when its unit-test override is set, and
 * otherwise false if configuration throws ServerConfigException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

using Aras.Cryptography;
using Aras.IOME;
using Aras.Server;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.IOM;

using Aras.VisualBasic.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;

namespace Aras.Server.Core;

public static class InnovatorApplication
{
    // -------------------------------------
    // Variaibles
    //
    internal static bool PreventInnovatorConfigUsageWhenCallSetErrorMessageStackTraceForUnitTestPurposes { get; set; } = false;
    /// <summary>
    /// Like the stack-trace override above it, makes the matching getter return true without
    /// reading configuration.
    /// </summary>
    internal static bool PreventInnovatorConfigUsageWhenCallSetErrorMessageDetailsForUnitTestPurposes { get; set; } = false;

    /// <summary>
    /// Evaluated on every access: a new ServerEnvironmentInternal is created and the operating
    /// parameter read again, with nothing cached.
    /// </summary>
    internal static bool SetErrorMessageStackTrace
    {
        get
        {
            bool result = false;
            try
            {
                if (PreventInnovatorConfigUsageWhenCallSetErrorMessageStackTraceForUnitTestPurposes)
                    result = true;
                else
                {
                    IServerEnvironment serverEnvironment = new ServerEnvironmentInternal(null, null);
                    // The parameter defaults to false when absent; a ServerConfigException is
                    // swallowed below and leaves result false.
                    result = Conversions.ToBoolean(serverEnvironment.ServerConfig.GetOperatingParameter("SetErrorMessageStackTrace", false));
                }
            }
            catch (ServerConfigException)
            {
            }
            return result;
        }
    }

    /// <summary>
    /// Same pattern as SetErrorMessageStackTrace, but converts with Convert.ToBoolean under the
    /// invariant culture.
    /// </summary>
    internal static bool SetErrorMessageDetails
    {
        get
        {
            bool result = false;
            try
            {
                if (PreventInnovatorConfigUsageWhenCallSetErrorMessageDetailsForUnitTestPurposes)
                    result = true;
                else
                {
                    IServerEnvironment serverEnvironment = new ServerEnvironmentInternal(null, null);
                    result = Convert.ToBoolean(serverEnvironment.ServerConfig.GetOperatingParameter("SetErrorMessageDetails", false), CultureInfo.InvariantCulture);
                }
            }
            catch (ServerConfigException)
            {
            }
            return result;
        }
    }

    /// <summary>
    /// Fallback feature that fills a fixed set of IIS-style server variable names from the request;
    /// any other key reads as null through the indexer.
    /// </summary>
    class KestrelServerVariablesFeature : IServerVariablesFeature
    {
        readonly Dictionary<string, string?> _variables = new();

        internal KestrelServerVariablesFeature(HttpRequest request)
        {
            // Null when the connection feature or its local address is unavailable, so LOCAL_ADDR
            // is then stored as null.
            var localAddress = request.HttpContext.Features.Get<IHttpConnectionFeature>()?.LocalIpAddress?.ToString();
            _variables["LOCAL_ADDR"] = localAddress;
            _variables["PATH_INFO"] = request.Path;
            _variables["URL"] = request.GetDisplayUrl();
            _variables["SERVER_NAME"] = request.Host.Host;
            // When the Host header carries no port, "80" is stored regardless of IsHttps; for
            // example "host:8443" gives "8443" while "host" gives "80".
            _variables["SERVER_PORT"] = (request.Host.Port ?? 80).ToString(CultureInfo.InvariantCulture);
            _variables["SERVER_PORT_SECURE"] = request.IsHttps ? "1" : "0";
            _variables["SERVER_PROTOCOL"] = request.Protocol;
            _variables["SERVER_SOFTWARE"] = "Kestrel";
            // Concatenates base path and path, so PathBase "/app" and Path "/x" give "/app/x".
            _variables["SCRIPT_NAME"] = request.PathBase + request.Path;
            // Host name only, without the port, matching SERVER_NAME.
            _variables["HTTP_HOST"] = request.Host.Host;
        }

        public string? this[string key]
        {
            // Unknown keys return null rather than throwing, which PushServerInfo relies on for
            // variables the fallback never sets.
            get => _variables.TryGetValue(key, out var value) ? value : null;
            set => _variables[key] = value;
        }
    }


    /// <summary>
    /// Create a XRequest for server info.
    /// </summary>
    /// <param name="callContext">Current call context</param>
    /// <returns>XML server info</returns>
    [Obsolete("Obsolete since 14.0. It will be removed in future releases.")]
    public static XmlDocument ServerInfoXmlDom(CallContext callContext) =>
        callContext is null ?
        throw new ArgumentNullException(nameof(callContext)) :
        ServerInfoXmlDom(callContext.GetService<IServerEnvironment>(), callContext.GetService<IDatabase>(), callContext.GetService<IFrameworkLicense>(), callContext.GetService<IInnovatorContext>());

    /// <summary>
    /// A configuration failure is recorded as an "error" attribute and the remaining sections are
    /// still built; failures in the directory or server sections are not caught here and propagate
    /// to the caller.
    /// </summary>
    internal static XmlDocument ServerInfoXmlDom(IServerEnvironment serverEnvironment, IDatabase db, IFrameworkLicense frameworkLicense, IInnovatorContext innovatorContext)
    {
        XmlElement rootNode = BaseXml.CreateNewXMLDocument("<ServerInfo/>").DocumentElement!;

        XmlNode childNode;
        try
        {
            var serverConfig = serverEnvironment.ServerConfig;
            // All configuration file paths are joined into one comma-separated attribute.
            rootNode.SetAttribute("configfile_path", string.Join(",", serverConfig.GetConfigFilePathList()));
            rootNode.SetAttribute("init_date", serverConfig.GetCreationTime());
        }
        catch (Exception ex)
        {
            rootNode.SetAttribute("error", ex.Message);
        }

        // Stamped in UTC with invariant formatting, so the value does not depend on the server's
        // locale.
        rootNode.SetAttribute("info_date", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
        childNode = rootNode.AppendChild(rootNode.OwnerDocument!.CreateElement("licensing"))!;
        PushLicensingInfo(rootNode.OwnerDocument!, childNode, db.InnDatabase, serverEnvironment.ServerConfig, frameworkLicense);

        childNode = rootNode.AppendChild(rootNode.OwnerDocument!.CreateElement("software"))!;
        PushSoftwareInfo(rootNode.OwnerDocument!, childNode);

        childNode = rootNode.AppendChild(rootNode.OwnerDocument!.CreateElement("directory"))!;
        // Two folders are listed, the parent "../." and "bin", each resolved to a physical path by
        // ServerMapPath.
        PushDirectoryInfo(rootNode.OwnerDocument!, childNode, @"../.", serverEnvironment);
        PushDirectoryInfo(rootNode.OwnerDocument!, childNode, "bin", serverEnvironment);

        childNode = rootNode.AppendChild(rootNode.OwnerDocument!.CreateElement("server"))!;
        // Cast to XmlElement because PushServerInfo sets attributes directly on the node.
        PushServerInfo((XmlElement)childNode, innovatorContext, serverEnvironment);

        childNode = rootNode.AppendChild(rootNode.OwnerDocument!.CreateElement("AppDomain"))!;
        PushAppdomainInfo(rootNode.OwnerDocument!, (XmlElement)childNode);

        return rootNode.OwnerDocument;
    }

    private static void PushServerInfo(XmlElement n, IInnovatorContext innovatorContext, IServerEnvironment serverEnvironment)
    {
        // Under the Kestrel fallback, keys it does not fill (APPL_MD_PATH, APPL_PHYSICAL_PATH,
        // PATH_TRANSLATED, INSTANCE_ID, INSTANCE_META_PATH, APP_POOL_ID) come back null.
        var serverVariables = GetServerVariables(innovatorContext.Request);

        n.SetAttribute("MachineName", serverEnvironment.ServerMashineName());
        n.SetAttribute("APPL_MD_PATH", serverVariables["APPL_MD_PATH"]);
        n.SetAttribute("APPL_PHYSICAL_PATH", serverVariables["APPL_PHYSICAL_PATH"]);
        n.SetAttribute("LOCAL_ADDR", serverVariables["LOCAL_ADDR"]);
        n.SetAttribute("PATH_INFO", serverVariables["PATH_INFO"]);
        n.SetAttribute("PATH_TRANSLATED", serverVariables["PATH_TRANSLATED"]);
        n.SetAttribute("SERVER_NAME", serverVariables["SERVER_NAME"]);
        n.SetAttribute("SERVER_PORT", serverVariables["SERVER_PORT"]);
        n.SetAttribute("SERVER_PORT_SECURE", serverVariables["SERVER_PORT_SECURE"]);
        n.SetAttribute("SERVER_PROTOCOL", serverVariables["SERVER_PROTOCOL"]);
        n.SetAttribute("SERVER_SOFTWARE", serverVariables["SERVER_SOFTWARE"]);
        n.SetAttribute("HTTP_HOST", serverVariables["HTTP_HOST"]);
        n.SetAttribute("URL", serverVariables["URL"]);
        // CurrentExecutionFilePath and FilePath below both take the request Path, while
        // ApplicationPath takes PathBase.
        n.SetAttribute("ApplicationPath", innovatorContext.Request.PathBase);
        n.SetAttribute("CurrentExecutionFilePath", innovatorContext.Request.Path);
        n.SetAttribute("FilePath", innovatorContext.Request.Path);
        n.SetAttribute("INSTANCE_ID", serverVariables["INSTANCE_ID"]);
        n.SetAttribute("INSTANCE_META_PATH", serverVariables["INSTANCE_META_PATH"]);
        n.SetAttribute("APP_POOL_ID", serverVariables["APP_POOL_ID"]);
        n.SetAttribute("SCRIPT_NAME", serverVariables["SCRIPT_NAME"]);
    }

    /// <summary>
    /// Prefers a feature supplied by the host; the fallback is built per call and not stored back
    /// in the request's features.
    /// </summary>
    internal static IServerVariablesFeature GetServerVariables(HttpRequest httpRequest)
    {
        return httpRequest.HttpContext.Features.Get<IServerVariablesFeature>()
            ?? new KestrelServerVariablesFeature(httpRequest);
    }

    private static void PushLicensingInfo(XmlDocument dom, XmlNode node, IInnovatorDatabase innDatabase, IInnovatorServerConfig serverConfig, IFrameworkLicense frameworkLicense)
    {
        XmlElement macNode;
        // OfType drops non-string entries, Distinct removes duplicates and Sort gives a stable
        // order; three addresses become signature elements numbered "1", "2" and "3".
        List<string> macAddresses = Server.License.GetMacAddresses().OfType<string>().Distinct().ToList();
        macAddresses.Sort();
        for (int i = 0, loopTo = macAddresses.Count - 1; i <= loopTo; i++)
        {
            macNode = (XmlElement)node.AppendChild(dom.CreateElement("signature"))!;
            macNode.SetAttribute("n", (i + 1).ToString(CultureInfo.InvariantCulture));
            macNode.InnerText = macAddresses[i];
        }

        XmlElement licNode = (XmlElement)node.AppendChild(dom.CreateElement("license"))!;
        try
        {
            // Validation runs first, so when it throws the license element gets only init_failed
            // "True" and the message, without key, count, max or version.
            frameworkLicense.Validate();

            licNode.SetAttribute("key", serverConfig.GetLicenseConfig().Key);
            // Count comes from ActiveUserInfo.GetCountFromIndex on the database, not from the
            // cached ActiveUserList.
            licNode.SetAttribute("count", Conversions.ToString(ActiveUserInfo.GetCountFromIndex(innDatabase)));
            licNode.SetAttribute("max", Conversions.ToString(serverConfig.GetLicenseConfig().MaxCount));
            licNode.SetAttribute("version", serverConfig.GetLicenseInnovatorVersion());
            licNode.SetAttribute("init_failed", "False");
            licNode.SetAttribute("fail_reason", string.Empty);
        }
        catch (Exception ex)
        {
            licNode.SetAttribute("init_failed", "True");
            licNode.SetAttribute("fail_reason", ex.Message);
        }
    }

    private static void PushSoftwareInfo(XmlDocument dom, XmlNode node)
    {
        // The software section lists only the assembly containing this code; every loaded assembly
        // appears later under AppDomain.
        Assembly ass = Assembly.GetExecutingAssembly();
        PushAssemblyInfo(dom, node, ass);
    }

    private static void PushDirectoryInfo(XmlDocument dom, XmlNode node, string subfolder, IServerEnvironment serverEnvironment)
    {
        // Directory.GetFiles lists top-level files only and throws if the mapped folder is
        // missing, which is not caught here.
        string pathname = serverEnvironment.ServerMapPath(subfolder);
        XmlElement folderNode = (XmlElement)node.AppendChild(dom.CreateElement("folder"))!;
        folderNode.SetAttribute("name", subfolder);
        folderNode.SetAttribute("pathname", pathname);

        foreach (string filename in Directory.GetFiles(pathname))
        {
            var fileInfo = new FileInfo(filename);
            XmlElement fileNode = (XmlElement)folderNode.AppendChild(dom.CreateElement("file"))!;
            fileNode.SetAttribute("Name", fileInfo.Name);
            fileNode.SetAttribute("CreationTime", fileInfo.CreationTimeUtc.ToString(CultureInfo.InvariantCulture));
            fileNode.SetAttribute("LastWriteTime", fileInfo.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
            fileNode.SetAttribute("Length", fileInfo.Length.ToString(CultureInfo.InvariantCulture));
            // Every listed file is opened and fully read to compute its checksum, so report time
            // grows with folder size.
            fileNode.SetAttribute("checksum", CalculateFileHash(fileInfo));
        }
    }

    /// <summary>
    /// Hashes the whole file with XxHash64 and writes the first eight bytes as uppercase hex,
    /// giving 16 characters; bytes 0x0A then 0xFF start the string "0AFF".
    /// </summary>
    private static string CalculateFileHash(FileInfo file)
    {
        IHashAlgorithmProvider provider = new HashAlgorithmProvider();
        var hashAlgorithm = provider.CreateXxHash64Algorithm();

        byte[] bytes;
        // The using block closes the file as soon as hashing finishes.
        using (FileStream inputStream = file.OpenRead())
        {
            bytes = hashAlgorithm.ComputeHash(inputStream);
        }

        var sb = new System.Text.StringBuilder(16);
        for (int i = 0; i <= 7; i++)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", bytes[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Adds an assembly element with name, full name and the four version parts, then one module
    /// child per loaded module.
    /// </summary>
    private static void PushAssemblyInfo(XmlDocument dom, XmlNode node, Assembly ass)
    {
        XmlElement assNode = (XmlElement)node.AppendChild(dom.CreateElement("assembly"))!;
        AssemblyName assName = ass.GetName();
        assNode.SetAttribute("name", assName.Name);
        assNode.SetAttribute("fullname", assName.FullName);
        assNode.SetAttribute("build", Conversions.ToString(assName.Version.Build));
        assNode.SetAttribute("major", Conversions.ToString(assName.Version.Major));
        assNode.SetAttribute("minor", Conversions.ToString(assName.Version.Minor));
        assNode.SetAttribute("revision", Conversions.ToString(assName.Version.Revision));
        foreach (Module mod in ass.GetLoadedModules())
        {
            XmlElement modNode = (XmlElement)assNode.AppendChild(dom.CreateElement("module"))!;
            modNode.SetAttribute("FullyQualifiedName", mod.FullyQualifiedName);
            modNode.SetAttribute("Name", mod.Name);
            modNode.SetAttribute("ScopeName", mod.ScopeName);
        }
    }

    /// <summary>
    /// Domain attributes go on n itself, the SetupInformation child holds only ApplicationBase, and
    /// each loaded assembly is appended directly under n beside it.
    /// </summary>
    private static void PushAppdomainInfo(XmlDocument dom, XmlElement n)
    {
        AppDomain currDomain = AppDomain.CurrentDomain;
        AppDomainSetup currDomainSetup = currDomain.SetupInformation;
        XmlElement dsiNode = (XmlElement)n.AppendChild(dom.CreateElement("SetupInformation"))!;

        n.SetAttribute("BaseDirectory", currDomain.BaseDirectory);
        n.SetAttribute("DynamicDirectory", currDomain.DynamicDirectory);
        n.SetAttribute("FriendlyName", currDomain.FriendlyName);
        n.SetAttribute("RelativeSearchPath", currDomain.RelativeSearchPath);
        dsiNode.SetAttribute("ApplicationBase", currDomainSetup.ApplicationBase);

        // Reuses PushAssemblyInfo, so each assembly here has the same shape as the one in the
        // software section.
        foreach (Assembly ass in currDomain.GetAssemblies())
        {
            PushAssemblyInfo(dom, n, ass);
        }
    }
}
