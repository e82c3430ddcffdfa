namespace Aras.ES.Common.BAL
{
  /// <summary>
  /// What an internal reindex request asks of the indexing queue.
  /// </summary>
  public enum InternalReindexAction
  {
    IndexCurrentRootQueue,
    IndexCurrentChildrenQueue,
    GetIndexingStatus
  }
}
