/*
 * Builds request XML validators from the injected caches, configuration and environment. Every
 * call creates a fresh ItemAnalysisInfo and ItemAnalysisService, so validators do not share these
 * objects.
 */
namespace Aras.Server.Core
{
	using Microsoft.Extensions.Logging;
	using Aras.Server.Core.Abstractions.Internal;
	using Aras.Server.Core.ItemAnalysis;

	internal class XmlValidatorFactory : IXmlValidatorFactory
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheProperties _cacheProperties;
		private readonly IErrorLookup _errorLookup;
		private readonly ILoggerFactory _loggerFactory;
		private readonly ISecurityPermissions _secPermissions;
		private readonly IXProperties _xProperties;
		private readonly IInnovatorServerConfig _serverConfig;
		private readonly IServerEnvironment _serverEnvironment;

		public XmlValidatorFactory(
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			IErrorLookup errorLookup,
			ILoggerFactory loggerFactory,
			ISecurityPermissions secPermissions,
			IXProperties xProperties,
			IInnovatorServerConfig serverConfig,
			IServerEnvironment serverEnvironment)
		{
			_cacheItemType = cacheItemType;
			_cacheProperties = cacheProperties;
			_errorLookup = errorLookup;
			_loggerFactory = loggerFactory;
			_secPermissions = secPermissions;
			_xProperties = xProperties;
			_serverConfig = serverConfig;
			_serverEnvironment = serverEnvironment;
		}

		/// <summary>
		/// The resulting validator analyzes only Items with a where attribute or with a descendant
		/// that has a condition attribute, and only while analysis is enabled in the server config.
		/// </summary>
		public IRequestXmlValidator CreateRequestXmlValidator() =>
			new ItemAnalysisRequestXmlValidator(
				new ItemAnalysisInfo(_serverConfig),
				new ItemAnalysisService(_errorLookup, _cacheItemType, _cacheProperties, _loggerFactory, _secPermissions, _xProperties, _serverEnvironment));

		/// <summary>
		/// This validator analyzes every Item in the request. Its analyzers are chosen from the
		/// given action names, and suppressors come through a CachedSuppressorProvider wrapping the
		/// server environment.
		/// </summary>
		public IRequestXmlValidator CreateActionRequestXmlValidator(params string[] actions) =>
			new ItemActionAnalysisRequestXmlValidator(
				new ItemAnalysisInfo(_serverConfig),
				new ItemAnalysisService(_errorLookup, _cacheItemType, _cacheProperties, _loggerFactory, _secPermissions, _xProperties, new ItemActionAnalyzersProvider(actions), new CachedSuppressorProvider(_serverEnvironment)));
	}
}
