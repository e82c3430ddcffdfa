/*
 * Public member that serializes evaluated environment attributes into a single string.
 */
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    public interface IEnvironmentAttributeModule
    {
        string SerializeEvaluatedEnvironmentAttributes();
    }
}
