/*
 * Returns the method configuration XML from the process-wide MemoryCache when it is there, and
 * otherwise reads it through the wrapped reader. A freshly read document is cached only when
 * MethodCacheConfig allows it, and the entry is tied to the configured file, so editing that file
 * evicts it.
 */
using System;
using System.Runtime.Caching;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.MethodInvocation
{
    internal class CachedMethodConfigReader : IMethodConfigReader
    {
        private const string Key = "METHOD_CONFIG";

        private readonly IMethodConfigReader _provider;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IMethodConfigSettings _settings;

        public CachedMethodConfigReader(
            IServerEnvironment serverEnvironment,
            IMethodConfigSettings settings)
            : this(serverEnvironment, new MethodConfigFileReader(settings), settings)
        {
        }

        internal CachedMethodConfigReader(
            IServerEnvironment serverEnvironment,
            IMethodConfigReader provider,
            IMethodConfigSettings settings)
        {
            _provider = provider;
            _serverEnvironment = serverEnvironment;
            _settings = settings;
        }

        public XmlDocument GetMethodConfig()
        {
            var result = MethodEvaluatorCacheHelper.Get<XmlDocument>(Key);
            if (result != null)
            {
                return result;
            }

            result = _provider.GetMethodConfig();

            // The comparison is ordinal, so "True" or "TRUE" turns caching off. A missing
            // parameter defaults to "true" and caches.
            if (string.Equals(Conversions.ToString(_serverEnvironment.ServerConfig
                    .GetOperatingParameter("MethodCacheConfig", "true")), "true", StringComparison.Ordinal))
            {
                // MemoryCache.Add keeps an existing entry. If two callers miss at once, the second
                // add is dropped, but each caller still returns the document it read itself.
                MethodEvaluatorCacheHelper.Add(Key, result, _settings.GetMethodConfigName());
            }

            return result;
        }
    }
}
