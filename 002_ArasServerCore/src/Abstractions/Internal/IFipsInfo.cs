/*
 * Reports, through a read-only flag, whether FIPS mode is on.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFipsInfo
    {
        bool IsFipsMode { get; }
    }
}
