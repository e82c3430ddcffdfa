/*
 * Visits a query definition and adds one named property to the select list of each visited query
 * item that has no outgoing references, so only leaf items gain the extra column. References and
 * the definition node itself are left unchanged. The property name is fixed per instance by the
 * constructor.
 */
using System.Linq;
using System.Collections.Generic;

using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class AppendSelectPropertyToLeafQueryItem : QueryDefinitionVisitor
    {
        private readonly string _propertyNameToAppend;

        public AppendSelectPropertyToLeafQueryItem(string propertyNameToAppend)
        {
            _propertyNameToAppend = propertyNameToAppend;
        }

        public override void Visit(QueryItem queryItem)
        {
            // Leaf test: an item with any outgoing reference is skipped. The select list is
            // replaced by a new HashSet holding the old entries plus the new property, rather than
            // being changed in place.
            if (!queryItem.OutgoingReferences.Any())
            {
                queryItem.SelectProperties = new HashSet<QueryItemProperty>(queryItem.SelectProperties.Append(new QueryItemProperty
                {
                    QueryItem = queryItem,
                    Name = _propertyNameToAppend
                }));
            }
        }

        public override void Visit(QueryReference queryReference)
        {
            // do nothing
        }

        public override void Visit(QueryDefinition queryDefinition)
        {
            // do nothing
        }
    }
}
