/*
 * Gives access to enterprise search crawler information and indexed configuration lists.
 */
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core
{
    internal interface ICacheEnterpriseSearch
    {
        CrawlerInfoList GetCrawlerInfoList();

        IndexedConfigurationList GetIndexedConfigurations();
    }
}
