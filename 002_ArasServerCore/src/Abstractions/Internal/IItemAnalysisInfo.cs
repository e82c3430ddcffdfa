/*
 * Exposes one read-only flag telling whether item analysis is enabled.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IItemAnalysisInfo
    {
        bool IsEnabled { get; }
    }
}
