using System.Xml;
using Aras.Server.Core.Configurator;
using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Base customization abstraction that allows to extend the initial XML message of the scope structure generation.
    /// </summary>
    public class GetScopeStructureOutputBase
    {
        /// <summary>
        /// Currently operating IOM connection.
        /// Feel free to use.
        /// </summary>
        public IServerConnection IomConnection { get; }

        /// <summary>
        /// no empty params c\tor
        /// </summary>
        public GetScopeStructureOutputBase(IServerConnection iomConnection)
        {
            // The connection is stored as given, so subclasses receive whatever the server method
            // passes in, including null.
            IomConnection = iomConnection;
        }

        /// <summary>
        /// virtual Init with the result requestItem and scope values. The method is called by the Configurator Server Methods at the full generation of the scope structure.
        /// </summary>
        /// <param name="requestItem">requestItem value at the generation of the scope structure</param>
        /// <param name="scope">scope value at the generation of the scope structure</param>
        public virtual void Init(XmlElement requestItem, Scope scope)
        {
        }

        /// <summary>
        /// Extend the definition of the scope.
        /// </summary>
        /// <param name="scopeItem">A scope item from the Config DB</param>
        public virtual void ExtendScope(Item scopeItem)
        {
        }

        /// <summary>
        /// Extend the definition of the variable.
        /// </summary>
        /// <param name="variableItem">A variable item from the Config DB</param>
        public virtual void ExtendVariable(Item variableItem)
        {
        }

        /// <summary>
        /// Extend the definition of the scope's named constants list.
        /// </summary>
        /// <param name="namedConstantItem">A named-constant item from the Config DB</param>
        public virtual void ExtendNamedConstant(Item namedConstantItem)
        {
        }

        /// <summary>
        /// Extend the definition of the scope's rule list.
        /// </summary>
        /// <param name="ruleItem">A rule item from the Config DB</param>
        public virtual void ExtendRule(Item ruleItem)
        {
        }
    }
}
