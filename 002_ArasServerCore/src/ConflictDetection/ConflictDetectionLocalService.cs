using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Aras.IOME;
using Aras.IOME.ConflictDetection;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ConflictDetection
{
    /// <summary>
    /// Checks a configuration item in process: each rule names a server method (such as
    /// ConflictDetection_NOT_LOCKED) that gets the configuration item as its input; a method that
    /// answers with an error reports a conflict, with the error as its message.
    /// </summary>
    internal class ConflictDetectionLocalService : IConflictDetectionService
    {
        private readonly ICacheMethod _cacheMethod;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IServerConnection _serverConnection;
        private readonly IErrorLookup _errorLookup;

        public ConflictDetectionLocalService(ICacheMethod cacheMethod, IMethodEvaluator methodEvaluator, IServerConnection serverConnection, IErrorLookup errorLookup)
        {
            _cacheMethod = cacheMethod;
            _methodEvaluator = methodEvaluator;
            _serverConnection = serverConnection;
            _errorLookup = errorLookup;
        }

        /// <summary>
        /// Runs the rules in order; a rule whose method does not exist fails the whole check.
        /// </summary>
        public IEnumerable<ConflictDetectionResult> CheckForConflicts(Item configurationItem, IList<ServiceConflictDetectionRule> rules)
        {
            var results = new List<ConflictDetectionResult>();
            foreach (var rule in rules)
            {
                var methodId = _cacheMethod.GetMethodIdByName(rule.MethodName);
                if (string.IsNullOrEmpty(methodId))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("ExecuteMethodByName_methodNotFound", rule.MethodName));
                }

                var inDom = BaseXml.CreateNewXMLDocument(configurationItem.dom.OuterXml);
                var outDom = BaseXml.CreateNewXMLDocument();
                _methodEvaluator.ExecuteMethodById(methodId, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.CheckOnEachLevel);

                var answer = IomFactory.CreateInnovator(_serverConnection).newResult(string.Empty);
                answer.loadAML(outDom.OuterXml);
                if (answer.isError())
                {
                    results.Add(new ConflictDetectionResult { MethodName = rule.MethodName, Message = answer.getErrorString() });
                }
            }

            return results;
        }
    }
}
