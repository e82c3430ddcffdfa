using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Bound to "GetAssignedTasks"; the current user's tasks go into OutDom.
/// </summary>
[SoapAction("GetAssignedTasks")]
internal sealed record GetAssignedTasks(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetAssignedTasksHandler(ITasks tasks) : IActionHandler<GetAssignedTasks>
{
    public void Invoke(GetAssignedTasks action) => tasks.GetAssignedTasks(action.InDom, action.OutDom);
}
