/*
 * Value record holding three integer settings that each queue pass receives.
 */
namespace Aras.Server.Replication;

internal record ReplicationQueueParameters(int MaxBatch, int MaxPending, int VaultTimeout);
