using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;


namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Handles soap action verification
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(ValidateUser))]
internal sealed record ValidateUser(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="ValidateUser"/> soap action
/// </summary>
internal sealed class ValidateUserHandler : IActionHandler<ValidateUser>
{
    private readonly IPermissions _permissions;

    /// <summary>
    /// Initializes a new instance of the <see cref="ValidateUserHandler"/> class
    /// </summary>
    /// <param name="permissions">Instance of permissions</param>
    public ValidateUserHandler(IPermissions permissions)
    {
        // The permissions object is stored without a null check, so a missing one only surfaces
        // when the action runs.
        _permissions = permissions;
    }

    /// <inheritdoc />
    public void Invoke(ValidateUser action)
    {
        // Validation reads the request envelope and writes its answer straight into the output
        // document, so this handler builds no reply itself.
        _permissions.ValidateUser(action.InDom, action.OutDom);
    }
}
