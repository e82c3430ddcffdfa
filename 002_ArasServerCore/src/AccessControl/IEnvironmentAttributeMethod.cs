/*
 * Public hook run for one environment attribute with its execution context.
 */
using Aras.IOME;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.AccessControl
{
    public interface IEnvironmentAttributeMethod
    {
        void Execute(EnvironmentAttribute attribute, EnvironmentAttributeExecutionContext context);
    }
}
