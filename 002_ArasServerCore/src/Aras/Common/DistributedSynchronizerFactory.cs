/*
 * Chooses the distributed synchronizer implementation by name and resolves it from the Autofac
 * scope. The name comes from the type attribute of the Cache-Service element in the server
 * configuration. It falls back to db_protected when that element or attribute is missing or the
 * XML cannot be read.
 */
using System.Xml;
using Aras.Server.Core;
using Autofac;

namespace Aras.Common
{
    internal class DistributedSynchronizerFactory : IDistributedSynchronizerFactory
    {
        /// <summary>
        /// Registration names; of these, only the protected name is used here, as the default.
        /// </summary>
        internal const string DbVarTypeName = "db_var";
        internal const string DbProtectedTypeName = "db_protected";
        internal const string InProcessTypeName = "in_proc";

        private readonly IStorage _storage;
        private readonly ILifetimeScope _resolver;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly IFrameworkLicense _frameworkLicense;

        public DistributedSynchronizerFactory(
            IStorage storage,
            IInnovatorServerConfig serverConfig,
            ILifetimeScope resolver,
            IFrameworkLicense frameworkLicense)
        {
            _storage = storage;
            _serverConfig = serverConfig;
            _resolver = resolver;
            _frameworkLicense = frameworkLicense;
        }

        /// <summary>
        /// Returns implementation of DB synchronization
        /// </summary>
        public IDistributedSynchronizer GetSynchronizer()
        {
            // Without a storage id no synchronizer is provided, and callers get null.
            if (_storage.StorageId == null)
            {
                return null;
            }
            var name = GetConfiguredTypeName() ?? DbProtectedTypeName;
            // A configured name with no registration fails here instead of falling back to the
            // default.
            if (!_resolver.TryResolveNamed(name, typeof(IDistributedSynchronizer), out var dbSynchronizer))
            {
                throw new InnovatorServerException("Could not resolve Database Synchronizer of type '" + name + "'");
            }

            return (IDistributedSynchronizer)dbSynchronizer;
        }

        internal string GetConfiguredTypeName()
        {
            XmlNode xmlNode;
            try
            {
                // License validation runs first and its exceptions propagate; only XmlException is
                // turned into null.
                _frameworkLicense.Validate();
                
                xmlNode = _serverConfig.GetXmlConfig().SelectSingleNode("/Innovator/Cache-Service");
            }
            catch (XmlException)
            {
                return null;
            }

            if (xmlNode == null)
            {
                return null;
            }

            var attributeNode = xmlNode.Attributes["type"];
            if (attributeNode == null)
            {
                return null;
            }

            return attributeNode.Value;
        }
    }
}
