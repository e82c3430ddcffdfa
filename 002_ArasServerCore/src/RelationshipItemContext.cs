/*
 * Base for relationship contexts, adding a settable SourceID that links back to the owning source
 * item's context.
 */
namespace Aras.Server.Core
{
    /// <exclude/>
    internal abstract class RelationshipItemContext<TSource>: ItemContext
      where TSource : ItemContext, new()
    {
        public RelationshipItemContext(string typeName): base(typeName) 
        { 
        }
        public TSource SourceID { get; set; }
    }
}
