using System.Collections.Generic;

namespace Aras.Server.ItemAnalysis.Suppressions
{
    /// <summary>
    /// Supplies the sources of suppression rules.
    /// </summary>
    internal abstract class SuppressionContentManagerProvider
    {
        public abstract IEnumerable<ISuppressionContentManager> GetSuppressionManagers();
    }
}
