using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Start file exchange on the server side
/// </summary>
/// <param name="InDom"><see cref="XmlDocument"/> containing the StartFileExchangeTxn action soap envelope</param>
/// <param name="OutDom"><see cref="XmlDocument"/> to receive the response</param>
[SoapAction(nameof(StartFileExchangeTxn))]
internal sealed record StartFileExchangeTxn(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the <see cref="StartFileExchangeTxn"/> soap action
/// </summary>
internal sealed class StartFileExchangeTxnHandler : IActionHandler<StartFileExchangeTxn>
{
    private readonly IFileExchangeUtils _fileExchangeUtils;

    /// <summary>
    /// Initializes a new instance of the <see cref="StartFileExchangeTxnHandler"/> class
    /// </summary>
    /// <param name="fileExchangeUtils">Helper object used for performing the start file exchange transaction</param>
    public StartFileExchangeTxnHandler(IFileExchangeUtils fileExchangeUtils)
    {
        // Stored as given; a null helper fails only when the action is invoked.
        _fileExchangeUtils = fileExchangeUtils;
    }

    /// <inheritdoc />
    public void Invoke(StartFileExchangeTxn action)
    {
        // The helper reads the envelope and fills the response itself; starting and creating a
        // transaction share the same helper type.
        _fileExchangeUtils.StartFileExchangeTxn(action.InDom, action.OutDom);
    }
}
