namespace Aras.Server.Core.GraphNavigation
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines the type information for the entities that act as nodes on a graph.
    /// </summary>
    internal class NodeType : GraphPartType
    {
        /// <summary>
        /// Gets the <see cref="ItemType"/> associated with the current <see cref="NodeType"/>.
        /// </summary>
        public ItemTypeInfo ItemType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeType"/> class.
        /// </summary>
        /// <param name="id"><see cref="GraphPartType.Id"/>.</param>
        /// <param name="name"><see cref="GraphPartType.Name"/>.</param>
        /// <param name="itemType"><see cref="ItemTypeInfo"/>.</param>
        /// <param name="valueBuilderMethodId"><see cref="GraphPartType.ValueBuilderMethodId"/>.</param>
        /// <param name="keyBuilderMethodId"><see cref="GraphPartType.KeyBuilderMethodId"/>.</param>
        /// <param name="properties"><see cref="GraphPartType.Properties"/>.</param>
        /// <param name="methodTypeCompiler"><see cref="MethodInvocation.Compilers.IServerMethodTypeCompiler"/>.</param>
        /// <param name="cacheMethod"><see cref="ICacheMethod"/>.</param>
        public NodeType(string id, string name, ItemTypeInfo itemType, string valueBuilderMethodId, string keyBuilderMethodId, IList<TypeProperty> properties, MethodInvocation.Compilers.IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod)
            : base(id, name, valueBuilderMethodId, keyBuilderMethodId, properties, methodTypeCompiler, cacheMethod)
        {
            // The ItemType may be null when the node type has no itemtype_id.
            // GetConnectorDefinition reads ItemType.Name on every node, so a stored node with a
            // null ItemType makes that lookup throw.
            ItemType = itemType;
        }
    }
}
