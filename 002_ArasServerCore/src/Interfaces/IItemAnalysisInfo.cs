/*
 * Reports, through a read-only flag, whether item analysis is enabled.
 */
namespace Aras.Server.Core.Interfaces
{
    internal interface IItemAnalysisInfo
    {
        bool IsEnabled { get; }
    }
}
