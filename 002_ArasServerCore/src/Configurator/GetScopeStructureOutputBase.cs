using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using System.Linq;
using System.Security.Authentication.ExtendedProtection;
using Aras.IOM;
using Aras.Server.Core;


namespace Aras.Server.Core.Configurator
{
   /// <summary>
   /// Base class to be used (optionally) in <see cref="Scope.GetScopeStructure"/> to allow modification of output dom.
   /// That's extendable place to add own relationships from scope hierarchy elements and scope itself (<see cref="ExtendScope"/>).
   /// </summary>
   /// <remarks>For way 2 see <see cref="ScopeBuilderBase"/>. For way 1 <seealso cref="Scope.GetScopeStructure"/></remarks>
   // Way 1:
   // 1- Inheritance from this Base class and
   // 2- using it in GetScopeStructure_Config_Editor method
   //    Solution will be extending <see cref="GetScopeStructureOutputBase"/> once and
   //    making config_editor to use it or implementation that covers all available functionality.
   //     This way allows to do final modification and if you want you scope dependent structure. It's more
   //     like an after-party in comparison to way 2 (Output Extending). At this point you get complete structure and send it to user for apply.
   // Way 2:
   // 2- Inheritance from ScopeBuilderBase
   //     This way allows to construct all CMF structure dependent on conditions from config_editor (like scope id).
   public class GetScopeStructureOutputBase
   {
      /// <summary>
      /// Connection passed in by the caller, for use by derived classes.
      /// </summary>
      public IServerConnection IomConnection { get; }

      public GetScopeStructureOutputBase(IServerConnection iomConnection)
      {
         IomConnection = iomConnection;
      }

      /// <summary>
      /// Virtual method to be overridden in inherited classes.
      /// Called in <see cref="Scope.GetScopeStructure"/> method and used to remove undesirable properties from XmlElement items.
      /// (In documentation, scroll down to description on requestItem parameter).
      /// </summary>
      /// <param name="requestItem">Inner component of Dom inside Body &lt;Dom> &lt;Item> &lt;Body> &lt;Dom>. If there is request for scope structure
      /// then requestItem.getAttribute("type") == "Scope" and requestItem.getAttribute("action") == "get".
      /// <remarks>If pruned will be Scope item then your highest dependency is <see cref="GetScopeStructureOutputBase.ExtendScope"/>, otherwise lower ones.
      /// See <see cref="Scope.BuildScope"/> method and helpful for components on how scope hierarchy (Scope &lt;&lt; ItemScope &lt;&lt;&lt; SimpleScope or ComplexScope) and what parts of it can be extended.</remarks>
      /// </param>
      /// <param name="scope">Added for future work.</param>
      /// <remarks>
      /// How to prune unwanted properties and relationships:
      /// 1. to remove <see cref="XmlItem"/> either use requestItem or call functions [GetRelationship,
      /// GetRelationships, GetRelatedXmlItem, GetRelatedIomItem, GetRelatedItem].
      /// 2. to remove propertyName that <see cref="XmlItem"/> has you can use [RemoveProperty that is extension method for XmlElement,
      /// RemovePropertyFromItems that is extension method for IEnumerable&lt;XmlElement>].
      /// 3. as overall way use XmlDocument method FindNode
      /// </remarks>
      virtual public void Init(XmlElement requestItem, Scope scope) { }
      /// <summary>
      /// Hooks called with each part of the built structure; the base versions do nothing.
      /// </summary>
      virtual public void ExtendScope(Item scopeItem) { }
      virtual public void ExtendVariable(Item variableItem) { }
      virtual public void ExtendNamedConstant(Item namedConstantItem) { }
      virtual public void ExtendRule(Item ruleItem) { }
   }
}
