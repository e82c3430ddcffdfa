/*
 * This sealed type has only a private constructor, so no instances can be created outside it.
 */
namespace Aras.Server.Replication
{
    public sealed class Queue
    {
        private Queue()
        { }
    }
}
