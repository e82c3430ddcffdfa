using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Create a fileExchangeTxn item on the server side
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the CreateFileExchangeTxn action soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(CreateFileExchangeTxn))]
internal sealed record CreateFileExchangeTxn(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="CreateFileExchangeTxn"/> action
/// </summary>
internal sealed class CreateFileExchangeTxnHandler : IActionHandler<CreateFileExchangeTxn>
{
    private readonly IFileExchangeUtils _fileExchangeUtils;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateFileExchangeTxnHandler"/> class
    /// </summary>
    public CreateFileExchangeTxnHandler(IFileExchangeUtils fileExchangeUtils)
    {
        // No null check here, unlike the dispatcher's registry and factory arguments.
        _fileExchangeUtils = fileExchangeUtils;
    }

    /// <inheritdoc />
    public void Invoke(CreateFileExchangeTxn action)
    {
        // Both documents go to the helper unchanged; the created transaction item is reported
        // through the output document.
        _fileExchangeUtils.CreateFileExchangeTxn(action.InDom, action.OutDom);
    }
}
