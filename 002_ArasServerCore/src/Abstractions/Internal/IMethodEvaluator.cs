/*
 * Runs a cached method against request and response documents with event data and a permissions
 * mode, or invokes it with a sender and typed event arguments.
 */
using System.Xml;
using Aras.IOME;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IMethodEvaluator
    {
        ICacheMethod CacheMethod { get; }
        void ExecuteMethod(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom,
            EventSpecificData eventSpecificData, object eventData, CheckPermissionsMode permissionsMode);

        void Invoke<T>(CacheMethodInfo meth, object sender, T eventArgs, CheckPermissionsMode permissionsMode);
    }
}
