/*
 * Two immutable IAction messages carry workflow data: the first holds an item type and one item
 * id, and the second holds an item type, a list of item ids and a workflow map id. They only store
 * the values given to their constructors.
 */
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;

namespace Aras.Server.Workflow
{
	/// <summary>
	/// Context about ItemType related to workflow process.
	/// </summary>
	internal sealed class InstantiateWorkflowIfRequired : IAction
	{
		public ItemTypeInfo ItemTypeInfo { get; }
		public string ItemId { get; }

		public InstantiateWorkflowIfRequired(ItemTypeInfo itemTypeInfo, string itemId)
		{
			ItemTypeInfo = itemTypeInfo;
			ItemId = itemId;
		}
	}

	internal sealed class StartWorkflowByMapId : IAction
	{
		public ItemTypeInfo ItemTypeInfo { get; }
		/// <summary>
		/// The list reference is stored as passed, so later changes by the caller show through.
		/// </summary>
		public IList<string> IdList { get; }
		public string WorkflowMapId { get; }

		public StartWorkflowByMapId(ItemTypeInfo itemTypeInfo, IList<string> idList, string workflowMapId)
		{
			ItemTypeInfo = itemTypeInfo;
			IdList = idList;
			WorkflowMapId = workflowMapId;
		}
	}
}
