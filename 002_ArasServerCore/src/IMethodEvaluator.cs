/*
 * Declares server method evaluation: compiling a method id to a Type, picking the best compiled
 * Type for a cached method, and evaluating or executing with request, response and event data.
 * Generic Invoke takes typed event args. ExecuteMethod and Invoke take a CheckPermissionsMode, but
 * DoEval does not.
 */
using System;
using System.Xml;
using Aras.IOME;

namespace Aras.Server.Core
{
    internal interface IMethodEvaluator
    {
        ICacheMethod CacheMethod { get; }
        void DoEval(CacheMethodInfo method, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData);
        Type DoCompile(string methodId);
        Type GetBestCompilationResults(CacheMethodInfo method);
        bool MethodTypeSupported(string name);
        void ExecuteMethod(CacheMethodInfo meth, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData, CheckPermissionsMode permissionsMode);
        void CompileMethod(XmlDocument inDom, XmlDocument outDom);
        void Invoke<T>(CacheMethodInfo meth, object sender, T eventArgs, CheckPermissionsMode permissionsMode);
    }
}
