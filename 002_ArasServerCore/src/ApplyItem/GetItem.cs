using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// The "get", "GetItemConfig" and "recache" actions all produce this same message.
/// </summary>
[ItemAction("get")]
[ItemAction("GetItemConfig")]
[ItemAction("recache")]
[SoapAction("GetItem")]
sealed partial record GetItem(XmlDocument InDom, XmlDocument OutDom) : IAction;
