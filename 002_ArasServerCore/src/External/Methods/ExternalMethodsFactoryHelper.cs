/*
 * Carries the call context that a factory receives when it creates a method.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.External.Methods
{
    internal class ExternalMethodsFactoryHelper
    {
        internal readonly ICallContextInternal CCO;
        
        internal ExternalMethodsFactoryHelper(ICallContextInternal CCO)
        {
            this.CCO = CCO;
        }
    }
}
