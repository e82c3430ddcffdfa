/*
 * Declares no state or methods of its own, only an internal constructor.
 */
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class Tasks : CCProxy, ITasks
    {
        internal Tasks()
        {
        }
    }
}
