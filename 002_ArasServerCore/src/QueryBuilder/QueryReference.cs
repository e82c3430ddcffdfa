/*
 * Holds a reference id together with a child query item; both are set once at construction.
 */
namespace Aras.Server.Core.QueryBuilder
{
  public sealed class QueryReference
  {
    internal QueryReference(string refId, QueryItem childQueryItem)
    {
      RefId = refId;
      ChildQueryItem = childQueryItem;
    }

    public string RefId { get; }
    public QueryItem ChildQueryItem { get; }
  }
}
