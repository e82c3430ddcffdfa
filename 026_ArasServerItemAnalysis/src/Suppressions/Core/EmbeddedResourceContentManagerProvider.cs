/*
 * Turns each matching manifest resource of this assembly into a content source for the suppressor.
 * The resource list is read when sources are asked for, but a resource's text is read again on
 * every GetContent call, from a new stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Aras.Server.ItemAnalysis.Suppressions.Core
{
    /// <summary>
    /// The suppression rules shipped inside the server assembly: resources whose name ends with
    /// "ItemAnalysisSuppressions.xml".
    /// </summary>
    internal class EmbeddedResourceContentManagerProvider : SuppressionContentManagerProvider
    {
        private const string ResourceNameSuffix = "ItemAnalysisSuppressions.xml";

        public override IEnumerable<ISuppressionContentManager> GetSuppressionManagers()
        {
            Assembly assembly = typeof(EmbeddedResourceContentManagerProvider).Assembly;
            // The suffix match ignores case, so a resource whose name ends with any casing of the
            // suffix is loaded.
            return assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith(ResourceNameSuffix, StringComparison.OrdinalIgnoreCase))
                .Select(name => (ISuppressionContentManager)new ResourceContentManager(assembly, name))
                .ToList();
        }

        private sealed class ResourceContentManager : ISuppressionContentManager
        {
            private readonly Assembly _assembly;

            public ResourceContentManager(Assembly assembly, string name)
            {
                _assembly = assembly;
                // Name is the full manifest resource name: it both opens the stream and labels the
                // suppressor's error messages.
                Name = name;
            }

            public string Name { get; }

            public string GetContent()
            {
                using (var reader = new StreamReader(_assembly.GetManifestResourceStream(Name)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
