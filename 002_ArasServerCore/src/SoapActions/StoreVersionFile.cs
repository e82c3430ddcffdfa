using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Store the version data from the request into the version file
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the StoreVersionFile action soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(StoreVersionFile))]
internal sealed record StoreVersionFile(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="StoreVersionFile"/> soap action 
/// </summary>
internal sealed class StoreVersionFileHandler : IActionHandler<StoreVersionFile>
{
    private readonly IVersionConfig _versionConfig;

    /// <summary>
    /// Initializes a new instance of the <see cref="StoreVersionFileHandler"/> class
    /// </summary>
    /// <param name="versionConfig">Helper for working with the version config file</param>
    public StoreVersionFileHandler(IVersionConfig versionConfig)
    {
        // A null helper is not rejected here and would fail at invoke time.
        _versionConfig = versionConfig;
    }

    /// <inheritdoc />
    public void Invoke(StoreVersionFile action)
    {
        // The request envelope carries the version data to store; the outcome is written to the
        // output document.
        _versionConfig.StoreToVersionFile(action.InDom, action.OutDom);
    }
}
