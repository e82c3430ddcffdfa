/*
 * A serializable holder for a nullable modification timestamp.
 */
using System;

namespace Aras.Server.Core
{
    [Serializable]
    public class FeatureTreeInfo
    {
        public DateTime? modified_on = null;
    }
}
