using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Delete the file that placeholds the version data in the store
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the DeleteVersionFile action soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(DeleteVersionFile))]
internal sealed record DeleteVersionFile(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="DeleteVersionFile"/> soap action
/// </summary>
internal sealed class DeleteVersionFileHandler : IActionHandler<DeleteVersionFile>
{
    private readonly IVersionConfig _versionConfig;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteVersionFileHandler"/> class
    /// </summary>
    /// <param name="versionConfig">Helper object for working with version config files</param>
    public DeleteVersionFileHandler(IVersionConfig versionConfig)
    {
        // Stored without a null check, the same as the other handlers.
        _versionConfig = versionConfig;
    }

    /// <inheritdoc />
    public void Invoke(DeleteVersionFile action)
    {
        // Only the output document is passed, so nothing in the request envelope affects which
        // version file is deleted.
        _versionConfig.DeleteVersionFile(action.OutDom);
    }
}
