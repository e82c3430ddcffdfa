/*
 * Factory delegate with the same shape as ItemActionCreator, returning an IAction.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core
{
    internal delegate IAction SoapActionCreator(XmlDocument inDom, XmlDocument outDom);
}
