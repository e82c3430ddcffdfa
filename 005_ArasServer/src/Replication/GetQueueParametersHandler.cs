using System.Globalization;
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Replication;

/// <summary>
/// Reads the queue settings that the caller (the agent's replication task) puts in its request:
/// max_batch, max_pending and vault_timeout (seconds), each a whole number. A request that names
/// none of them, as a client's call, gives null; one that is missing or unreadable is 0. The pass
/// takes 0 or less, or no settings, as no bound.
/// </summary>
internal sealed class GetQueueParametersHandler : IActionHandler<GetQueueParameters, ReplicationQueueParameters?>
{
    public ReplicationQueueParameters? Invoke(GetQueueParameters action)
    {
        XmlNode? maxBatch = action.InDom?.SelectSingleNode("//max_batch");
        XmlNode? maxPending = action.InDom?.SelectSingleNode("//max_pending");
        XmlNode? vaultTimeout = action.InDom?.SelectSingleNode("//vault_timeout");
        if (maxBatch is null && maxPending is null && vaultTimeout is null)
        {
            return null;
        }

        return new ReplicationQueueParameters(ToNumber(maxBatch), ToNumber(maxPending), ToNumber(vaultTimeout));
    }

    private static int ToNumber(XmlNode? node) =>
        int.TryParse(node?.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
}
