/*
 * Extends a workflow process activity with two slots that WorkflowProcessValidation fills in while
 * it orders activities level by level from the start activity.
 */
using System;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;

namespace Aras.Workflow {
	class ActivityValidationWrap : WorkflowProcessActivity {
		#region fields

		/// <summary>
		/// Breadth-first level at which this activity was reached. The start activity is level 1,
		/// and 0 means it has not been reached.
		/// </summary>
		internal int IterationNumber;
		/// <summary>
		/// Position of this activity in the ordered list of reached activities, or -1 until one is
		/// assigned.
		/// </summary>
		internal int MappedIndex;

		#endregion

		#region constructors

		internal ActivityValidationWrap(
			IDatabase db,
			ICacheIdentity cacheIdentity,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			IInnovatorContext contextII,
			IErrorLookup errorLookup,
			IGuidModule guid,
			IItemTypeModule itemTypeModule,
			IVariables variables,
			IWorkflow workflow,
			IGetItem getItem,
			IAddItem addItem,
			ILifecycle lifecycle,
			ILogonUserInfo logonUserInfo,
			IMethodEvaluator methodEvaluator,
			IEditItemModule editItem,
			String id,
			ISecurityPermissions secPermissions,
			ISoapActionNameTransformer soapActionNameTranformer
		) :
			base(db, cacheIdentity, cacheItemType, cacheProperties, contextII, errorLookup, guid, itemTypeModule,
				logonUserInfo, variables, workflow, getItem, addItem, lifecycle, methodEvaluator, editItem, id, secPermissions, soapActionNameTranformer) {
				IterationNumber = 0;
				MappedIndex = -1;
		}

		#endregion
	}
}
