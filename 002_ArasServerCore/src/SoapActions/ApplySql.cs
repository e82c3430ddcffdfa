/*
 * Maps the ApplySQL SOAP action, which is flagged for a security check, to a handler that passes
 * the request and response documents to the injected SQL-apply service.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ApplySQL", CheckSecurity = true)]
internal sealed record ApplySql(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ApplySqlHandler(IApplySql applySql) : IActionHandler<ApplySql>
{
    private readonly IApplySql _applySql = applySql;

    public void Invoke(ApplySql action)
    {
        _applySql.Apply(action.InDom, action.OutDom);
    }
}
