/*
 * Reports whether item analysis is on by reading the "parse_item" operating parameter each time
 * IsEnabled is used, with true as the default.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;

namespace Aras.Server.Core.ItemAnalysis
{
    internal class ItemAnalysisInfo : IItemAnalysisInfo
    {
        private const bool DefaultRunItemAnalysisOperatingParameterValue = true;
        private const string RunItemAnalysisOperatingParameterName = @"parse_item";

        private readonly IInnovatorServerConfig _serverConfig;

        public bool IsEnabled => CheckRunItemAnalysisStatus();

        public ItemAnalysisInfo(IInnovatorServerConfig serverConfig) => _serverConfig = serverConfig;

        private bool CheckRunItemAnalysisStatus()
        {
            // Boolean.TryParse accepts "true" or "false" in any letter case, so any other text,
            // such as "0" or "no", leaves analysis enabled.
            if (!Boolean.TryParse(GetRunItemAnalysisOperatingParameter(), out bool result))
            {
                result = DefaultRunItemAnalysisOperatingParameterValue;
            }

            return result;
        }

        private string GetRunItemAnalysisOperatingParameter() 
            => _serverConfig.GetOperatingParameter(RunItemAnalysisOperatingParameterName, DefaultRunItemAnalysisOperatingParameterValue).ToString();
    }
}
