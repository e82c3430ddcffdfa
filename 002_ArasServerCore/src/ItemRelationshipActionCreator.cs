/*
 * Factory delegate building an IAction from relationship and response documents, both item types
 * and instructions.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core
{
    internal delegate IAction ItemRelationshipActionCreator(
      XmlDocument relDom,
      XmlDocument outDom,
      ItemTypeInfo sourceItInfo,
      ItemTypeInfo relItInfo,
      ApplyItemRelationshipsInstructions applyItemRelsInstructions);
}
