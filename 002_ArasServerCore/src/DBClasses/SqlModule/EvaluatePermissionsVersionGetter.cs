/*
 * Reads the EvaluatePermissionsFuncVersion variable and normalizes it. Only an exact "2" is kept;
 * null, empty or any other value, such as "3", yields "1".
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.DBClasses.SqlModule;

internal class EvaluatePermissionsVersionGetter : IEvaluatePermissionsVersionGetter
{
    private readonly IInnovatorVariables _innovatorVariables;

    public EvaluatePermissionsVersionGetter(IInnovatorVariables innovatorVariables)
    {
        _innovatorVariables = innovatorVariables;
    }

    public string GetVersion()
    {
        string version = _innovatorVariables.GetVariableValue("EvaluatePermissionsFuncVersion", null);
        if (version != "2")
        {
            return "1";
        }

        return version;
    }
}
