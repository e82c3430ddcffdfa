/*
 * Runs a named item-type server event by handing the action's documents, item type, event name,
 * event-specific data and event data to IServerEvents.Execute.
 */
#nullable enable
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Default
{
	internal sealed record ExecuteOnXxxServerEvent(ItemTypeInfo ItemTypeInfo, XmlDocument InDom, XmlDocument OutDom, string EventName, Abstractions.Internal.EventSpecificData EventSpecificData, object EventData) : IAction<bool>;

	internal sealed class ExecuteOnXxxServerEventHandler : IActionHandler<ExecuteOnXxxServerEvent, bool>
	{
        private readonly Abstractions.Internal.IServerEvents _serverEvents;

        public ExecuteOnXxxServerEventHandler(Abstractions.Internal.IServerEvents serverEvents)
			=> _serverEvents = serverEvents;

		public bool Invoke(ExecuteOnXxxServerEvent action)
		{
			(ItemTypeInfo itemTypeInfo, XmlDocument inDom, XmlDocument outDom, string eventName, Abstractions.Internal.EventSpecificData eventSpecificData, object eventData) = action;

			// The event data is attached under the input document as the only entry, so it is tied
			// to inDom alone; outDom is passed separately as the response document.
			Dictionary<XmlDocument, object?> eventArgs = new()
			{
				{ inDom, eventData }
			};

			// The result comes straight from the server events; methods of every server event
			// version run.
			return _serverEvents.Execute(
				responseDom: outDom,
				itemTypeInfo: itemTypeInfo,
				eventName: eventName,
				eventSpecificData: eventSpecificData,
				eventDataCollection: eventArgs,
				doRunServerEvents: true,
				serverEventVersionToExecute: MetaDataInfo.ServerEventVersion.All,
				executeStrategy: null);
		}
	}
}
