/*
 * Answers server-environment questions for the rest of the server. It maps relative paths under
 * the host's content root, reads the machine name and region, resolves the temp folder from
 * configuration, rewrites URLs using the current request, and chooses a loopback URL. ServerConfig
 * is fetched from InnovatorServerConfig on each access.
 */
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using MemoryStream = System.IO.MemoryStream;

namespace Aras.Server.Core;

internal class ServerEnvironmentInternal : IServerEnvironment
{
	private readonly IInnovatorContext _contextII;
	private readonly IFileSystem _fileSystem;

	public IInnovatorServerConfig ServerConfig => InnovatorServerConfig.GetServerConfig();

	public ServerEnvironmentInternal(IInnovatorContext contextII, IFileSystem fileSystem)
	{
		_contextII = contextII;
		_fileSystem = fileSystem;
	}

	public string ServerMapFileName(string fileName)
	{
		if (fileName == null || fileName.Length == 0)
		{
			throw new ArgumentNullException(nameof(fileName));
		}
		// Only names that start with a dot are mapped. For example, "..\data\a.xml" becomes a full
		// path under the content root, while "C:\x.xml" or "data" is returned unchanged.
		if (fileName.StartsWith(".", StringComparison.Ordinal))
		{
			return ServerMapPath(fileName);
		}
		return fileName;
	}

	public string ServerMapPath(string str)
	{
		string relPath = str.Replace('\\', Path.DirectorySeparatorChar);
		return HostingMapPath(relPath);
	}

	public string HostingMapPath(string relPath)
	{
		relPath = relPath.Replace('\\', Path.DirectorySeparatorChar);
		// GetFullPath resolves any ".." segments, so the result can lie outside the content root.
		return Path.GetFullPath(Path.Combine(_contextII.HostEnvironment.ContentRootPath, relPath));
	}

	public string ServerMashineName() => Environment.GetEnvironmentVariable("COMPUTERNAME");

	public string GetServerLocale() => RegionInfo.CurrentRegion.EnglishName;

	public string GetServerName() => Environment.MachineName;

	public string GetTempFolderPath()
	{
		// When temp_folder is not configured, this falls back to a temp folder under the content
		// root, and the folder is created before it is returned.
		string tempFolderPath = (string)ServerConfig.GetOperatingParameter("temp_folder", ServerMapPath("temp"));
		_fileSystem.CreateFolder(tempFolderPath);
		return tempFolderPath;
	}

	public string TransformUrl(string inputUrl, NameValueCollection table)
	{
		var urlTransformer = new UrlTransformer(_contextII.Request, x => ServerConfig.GetOperatingParameter(x, null)?.ToString());
		return urlTransformer.Transform(inputUrl);
	}

	public string TransformUrl(string inputUrl)
	{
		return TransformUrl(inputUrl, null);
	}

	public Uri LoopbackUrl
	{
		get
		{
			// A missing or blank innovator_server_loopback_url falls back to the current request's
			// encoded URL.
			var loopbackUrl = (ServerConfig.GetOperatingParameter("innovator_server_loopback_url", null) ?? string.Empty).ToString();
			if (!string.IsNullOrWhiteSpace(loopbackUrl))
			{
				return new Uri(loopbackUrl);
			}

			var uri = _contextII.Request.GetEncodedUrl();
			return new Uri(uri);
		}
	}
}
