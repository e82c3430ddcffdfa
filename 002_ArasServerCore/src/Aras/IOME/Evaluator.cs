/*
 * Exposes server method compilation and method configuration through IEvaluator by forwarding each
 * call to the injected compiler or configuration reader, adding no logic of its own. It can only
 * be constructed inside this assembly because its constructor is internal.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.MethodInvocation;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.IOME
{
    public class Evaluator : IEvaluator
    {
        private readonly IServerMethodTypeCompiler _methodTypeCompiler;
        private readonly IMethodConfigReader _methodConfigReader;

        internal Evaluator(IServerMethodTypeCompiler methodTypeCompiler, IMethodConfigReader methodConfigProvider)
        {
            _methodConfigReader = methodConfigProvider;
            _methodTypeCompiler = methodTypeCompiler;
        }

        public System.Type DoCompile(string methodId)
        {
            return _methodTypeCompiler.DoCompile(methodId);
        }

        public XmlDocument GetMethodConfig()
        {
            return _methodConfigReader.GetMethodConfig();
        }
    }
}
