/*
 * Supplies the baseline item-type event actions, along with handlers for the action records
 * defined here. Each Create method returns an action record. The onAdd, onDelete, onUpdate, onLock
 * and onUnlock actions all become an ExecuteOnXxxServerEvent tagged with the event name. onGet
 * gets its own record, whose handler sends that same server-event action back through the action
 * processor and decides whether a server exception escapes. The after-add handler only echoes the
 * table name, and the before-add handler empties the error document.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Default
{
	internal sealed class DefaultCoreItemTypeEventsActionFactory : ICoreItemTypeEventsActionFactory
	{
		public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
			=> new ExecuteDefaultAfterAddEvent(itemTypeTableName);

		/// <summary>
		/// No after-update action exists here: null is returned whatever ids are passed.
		/// </summary>
		public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate) => null;

		public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom) => new ExecuteDefaultBeforeAddEvent(errorDom);

		/// <summary>
		/// Also null; none of the four arguments is read.
		/// </summary>
		public IAction CreateBeforeUpdateAction(ItemTypeInfo itemType, UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb) => null;

		/// <summary>
		/// Takes no event-specific data from the caller: onAdd is always tagged
		/// SERV_EvtSpecData_OnEventOnlyOnClient, while the other server events pass through the
		/// value they are given.
		/// </summary>
		public IAction<bool> CreateOnAddAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, OnAddEventArgs eventData)
			=> new ExecuteOnXxxServerEvent(itemType, inDom, outDom, "onAdd", Abstractions.Internal.EventSpecificData.SERV_EvtSpecData_OnEventOnlyOnClient, eventData);

		public IAction<bool> CreateOnDeleteAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnDeleteEventArgs eventData)
			=> new ExecuteOnXxxServerEvent(itemType, inDom, outDom, "onDelete", eventSpecificData, eventData);

		public IAction<bool> CreateOnGetAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, object eventData)
			=> new ExecuteDefaultOnGetEvent(itemType, inDom, outDom, eventSpecificData, eventData);

		public IAction<bool> CreateOnUpdateAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnUpdateEventArgs eventData)
			=> new ExecuteOnXxxServerEvent(itemType, inDom, outDom, "onUpdate", eventSpecificData, eventData);

        public IAction<bool> CreateOnLockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnLockEventArgs eventData)
            => new ExecuteOnXxxServerEvent(itemType, inDom, outDom, "onLock", eventSpecificData, eventData);

        public IAction<bool> CreateOnUnlockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnUnlockEventArgs eventData)
            => new ExecuteOnXxxServerEvent(itemType, inDom, outDom, "onUnlock", eventSpecificData, eventData);
	}

	internal sealed record ExecuteDefaultAfterAddEvent(string ItemTypeTableName) : IAction<string>;

	internal sealed class ExecuteDefaultAfterAddEventHandler : IActionHandler<ExecuteDefaultAfterAddEvent, string>
	{
		public string Invoke(ExecuteDefaultAfterAddEvent action) => action.ItemTypeTableName;
	}

	internal sealed record ExecuteDefaultBeforeAddEvent(XmlDocument ErrorDom) : IAction;

	internal sealed class ExecuteDefaultBeforeAddEventHandler : IActionHandler<ExecuteDefaultBeforeAddEvent>
	{
		/// <summary>
		/// XmlDocument.RemoveAll drops every child node and attribute, so anything already written
		/// to the error document is discarded.
		/// </summary>
		public void Invoke(ExecuteDefaultBeforeAddEvent action)
			=> action.ErrorDom.RemoveAll();
	}

	internal sealed record ExecuteDefaultOnGetEvent(ItemTypeInfo ItemType, XmlDocument InDom, XmlDocument OutDom, Abstractions.Internal.EventSpecificData EventSpecificData, object EventData) : IAction<bool>;

	internal sealed class ExecuteDefaultOnGetEventHandler : IActionHandler<ExecuteDefaultOnGetEvent, bool>
	{
		private readonly IActionProcessor _actionProcessor;

		public ExecuteDefaultOnGetEventHandler(IActionProcessor actionProcessor)
			=> _actionProcessor = actionProcessor;

		public bool Invoke(ExecuteDefaultOnGetEvent action)
		{
			(ItemTypeInfo itemTypeInfo, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, object eventData) = action;

			bool exists;
			try
			{
				exists = _actionProcessor.Process(new ExecuteOnXxxServerEvent(itemTypeInfo, inDom, outDom, "onGet", eventSpecificData, eventData));
			}
			catch (InnovatorServerException ex)
			{
				// A server exception counts as exists = true; this value is returned only when the
				// exception is swallowed below.
				exists = true;
				var rethrow = true;
				// The exception is swallowed only when eventData is an OnGetEventArgs with this
				// flag set and Soap.HasZeroFault returns true for its SOAP fault. In every other
				// case, including a different eventData type, it is rethrown with its original
				// stack, and other exception types are not caught at all.
				if (eventData is OnGetEventArgs getEventArgs && getEventArgs.TemporaryFlagForIR058161PreventsExceptionThrownFromGetItem)
				{
					rethrow = !Soap.HasZeroFault(ex.ToSoapFault());
				}

				if (rethrow)
				{
					throw;
				}
			}

			return exists;
		}
	}
}
