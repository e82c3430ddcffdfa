/*
 * Loads the uncloned activities and paths of one instantiated workflow process. When a start
 * activity exists, it orders the activities reachable from it breadth-first and records which
 * mapped activity has a path into which. Completing an activity closes it, runs the chosen paths,
 * and reloads the affected wrappers and paths. It then restores closed parts of the graph and
 * deactivates, then reactivates, the path targets. Restoration collects closed activities linked
 * by completed paths, clones them, re-creates their paths against the clones, and completes the
 * re-created paths that were complete and whose source stayed uncloned. Loaders return null
 * instead of an empty list, and lookups return null until the object is initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;

namespace Aras.Workflow {
	class WorkflowProcessValidation {

		#region fields

		/// <summary>
		/// These collaborators are handed on to each ActivityValidationWrap built here and to the
		/// path clone, run and complete calls; _db also supplies the database for the SQL queries.
		/// </summary>
		private readonly IDatabase _db;
		private readonly IErrorLookup _errorLookup;
		private readonly IGetItem _getItem;
		private readonly IWorkflow _workflow;
		private readonly IVariables _variables;
		private readonly ICacheIdentity _cacheIdentity;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheProperties _cacheProperties;
		private readonly IInnovatorContext _contextII;
		private readonly IGuidModule _guid;
		private readonly IItemTypeModule _itemTypeModule;
		private readonly ILifecycle _lifecycle;
		private readonly IAddItem _addItem;
		private readonly IMethodEvaluator _methodEvaluator;
		private readonly IEditItemModule _editItem;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly ISecurityPermissions _secPermissions;
		private readonly ISoapActionNameTransformer _soapActionNameTransformer;

		/// <summary>
		/// Incoming-path matrix indexed by position in MappedActivities: [target][source] is true
		/// when a path leads from source to target. It is sized Activities.Count square, so the
		/// rows and columns that no mapped activity uses stay false.
		/// </summary>
		private bool[][] _incomingPathMap;

		#endregion

		#region state

		/// <summary>
		/// False when the process was null at construction, or when it has no uncloned activities
		/// or no paths, because the loaders then return null.
		/// </summary>
		internal bool IsInited => Process != null && Activities != null && Paths != null;
		/// <summary>
		/// Also needs a start activity, since MappedActivities is created only once one is found.
		/// </summary>
		internal bool IsMapped => IsInited && MappedActivities != null;

		#endregion

		#region properties

		/// <summary>
		/// Every uncloned activity of the process in query order, or null when there are none.
		/// </summary>
		internal List<ActivityValidationWrap> Activities { get; private set; }
		/// <summary>
		/// Activities reachable from the start activity in breadth-first order. Each one sits at
		/// the index stored in its MappedIndex until RefreshMappedActivity swaps in a fresh
		/// wrapper.
		/// </summary>
		internal List<ActivityValidationWrap> MappedActivities { get; private set; }
		/// <summary>
		/// Paths between uncloned activities of the process, sorted by name, or null when there are
		/// none.
		/// </summary>
		internal List<WorkflowProcessPath> Paths { get; private set; }
		internal WorkflowProcess Process { get; }

		#endregion

		#region constructors

		internal WorkflowProcessValidation(
			IDatabase db,
			IErrorLookup errorLookup,
			IGetItem getItem,
			IWorkflow workflow,
			IVariables variables,
			ICacheIdentity cacheIdentity,
			ICacheItemType cacheItemType,
			ICacheProperties cacheProperties,
			IInnovatorContext contextII,
			IGuidModule guid,
			IItemTypeModule itemTypeModule,
			ILifecycle lifecycle,
			IAddItem addItem,
			IMethodEvaluator methodEvaluator,
			IEditItemModule editItem,
			ILogonUserInfo logonUserInfo,
			WorkflowProcess instantiatedProcess,
			ISecurityPermissions secPermissions,
			ISoapActionNameTransformer soapActionNameTransformer) {

			_db = db;
			_errorLookup = errorLookup;
			_getItem = getItem;
			_workflow = workflow;
			_variables = variables;
			_cacheIdentity = cacheIdentity;
			_cacheItemType = cacheItemType;
			_cacheProperties = cacheProperties;
			_contextII = contextII;
			_guid = guid;
			_itemTypeModule = itemTypeModule;
			_lifecycle = lifecycle;
			_logonUserInfo = logonUserInfo;
			_addItem = addItem;
			_methodEvaluator = methodEvaluator;
			_editItem = editItem;
			_secPermissions = secPermissions;
			_soapActionNameTransformer = soapActionNameTransformer;
			// With a null process nothing is loaded, IsInited stays false and every lookup returns
			// null.
			if (instantiatedProcess != null) {
				Process = instantiatedProcess;
				Initialize();
			}
		}


		#endregion

		#region methods

		#region workflow data handling

		private void Initialize() {
			Activities = GetAllActivities();
			Paths = GetAllPaths();

			// The map needs both activities and paths, so a process lacking either is left
			// unmapped.
			if (IsInited) {
				GenerateSimpleIncomingMap();
			}
		}

		/// <summary>
		/// Replaces the wrapper at the same index with one newly built from the id, so later checks
		/// see the state after a close or path run. The replacement restarts at IterationNumber 0
		/// and MappedIndex -1, and an unmapped or empty id changes nothing.
		/// </summary>
		private void RefreshMappedActivity(string activityId) {
			if (!string.IsNullOrEmpty(activityId)) {
				int idxActivityItem = FindActivityListIndex(MappedActivities, activityId);
				if (idxActivityItem != -1) {
					MappedActivities[idxActivityItem] =
						new ActivityValidationWrap(_db, _cacheIdentity, _cacheItemType, _cacheProperties, _contextII,
							_errorLookup, _guid, _itemTypeModule, _variables, _workflow, _getItem, _addItem, _lifecycle,
							_logonUserInfo, _methodEvaluator, _editItem, activityId, _secPermissions, _soapActionNameTransformer);
				}
			}
		}

		/// <summary>
		/// Reloads paths so that lookups see the state left by a path run.
		/// </summary>
		private void RefreshProcessPaths() {
			Paths = GetAllPaths();
		}

		/// <summary>
		/// Selects only activities whose CLONED_AS is empty, which leaves out activities already
		/// replaced by a clone.
		/// </summary>
		private List<ActivityValidationWrap> GetAllActivities() {
			List<ActivityValidationWrap> returnItem = null;

			InnovatorDatabase inDb = _db.InnDatabase;
			string activitySQL =
				"SELECT act.id \r\n" +
				"FROM   " + inDb.GetTableName("ACTIVITY") + " act \r\n" +
				"INNER JOIN " + inDb.GetTableName("WORKFLOW_PROCESS_ACTIVITY") + " wpa \r\n" +
				"ON act.id = wpa.related_id \r\n" +
				"WHERE wpa.source_id = @id AND act.[CLONED_AS] IS NULL";

			InnovatorDBCommandParameterCollection parameters =
				new InnovatorDBCommandParameterCollection();
			parameters.Add("@id", InnovatorDataType.item_, Process.Id);

			IInnovatorDataSet dataSet = inDb.ExecuteSelectCommand(activitySQL, parameters);
			if (!dataSet.Eof) {
				returnItem = new List<ActivityValidationWrap>();
				dataSet.MoveFirst();
				while (!dataSet.Eof) {
					returnItem.Add(new ActivityValidationWrap(_db, _cacheIdentity, _cacheItemType, _cacheProperties,
						_contextII, _errorLookup, _guid, _itemTypeModule, _variables, _workflow, _getItem, _addItem,
						_lifecycle, _logonUserInfo, _methodEvaluator, _editItem, dataSet.GetValue<string>("id"), _secPermissions, _soapActionNameTransformer));
					dataSet.MoveNext();
				}
			}

			return returnItem;
		}

		/// <summary>
		/// Keeps paths that start at an activity of this process and whose source and target both
		/// have no CLONED_AS. The name order becomes the order that FindOutgoingPaths and
		/// FindIncomingPaths return.
		/// </summary>
		private List<WorkflowProcessPath> GetAllPaths() {
			List<WorkflowProcessPath> returnItem = null;

			InnovatorDatabase inDb = _db.InnDatabase;
			string pathSQL =
				"SELECT wpp.[ID], wpp.[NAME], wpp.[IS_DEFAULT], wpp.[IS_OVERRIDE], wpp.[IS_COMPLETE], wpp.[SOURCE_ID], wpp.[RELATED_ID] \r\n" +
				"FROM   " + inDb.GetTableName("WORKFLOW_PROCESS_PATH") + " wpp \r\n" +
				"INNER JOIN " + inDb.GetTableName("ACTIVITY") + " act \r\n" +
				"ON wpp.[RELATED_ID] = act.[ID] \r\n" +
				"INNER JOIN " + inDb.GetTableName("WORKFLOW_PROCESS_ACTIVITY") + " wpa \r\n" +
				"ON wpa.[RELATED_ID] = wpp.[SOURCE_ID] \r\n" +
				"WHERE  wpa.[SOURCE_ID] = @process_id \r\n" +
				"AND act.[CLONED_AS] IS NULL \r\n" +
				"AND wpp.[SOURCE_ID] IN (SELECT ID FROM innovator.ACTIVITY WHERE CLONED_AS is NULL) \r\n" +
				"ORDER  BY wpp.[NAME] ";

			InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
			parameters.Add("@process_id", InnovatorDataType.item_, Process.Id);

			IInnovatorDataSet dataSet = inDb.ExecuteSelectCommand(pathSQL, parameters);
			if (!dataSet.Eof) {
				returnItem = new List<WorkflowProcessPath>();
				dataSet.MoveFirst();
				while (!dataSet.Eof) {
					returnItem.Add(new PathValidationWrap(dataSet));
					dataSet.MoveNext();
				}
			}

			return returnItem;
		}

		/// <summary>
		/// Returns false, leaving MappedActivities null, when no activity is marked as start.
		/// Example: paths A→B, A→C, B→D and C→D with start A give level 1 A at index 0, level 2 B
		/// at 1 and C at 2, and level 3 D at 3. D is queued only once.
		/// </summary>
		private bool GenerateSimpleIncomingMap() {
			ActivityValidationWrap startActivity = FindStartActivity();
			if (startActivity == null)
				return false;

			MappedActivities = new List<ActivityValidationWrap>();
			List<ActivityValidationWrap> mapNextList = new List<ActivityValidationWrap>();
			List<ActivityValidationWrap> forProcessList = new List<ActivityValidationWrap>();
			
			forProcessList.Add(startActivity);

			int iterationNumber = 0;
			int arrayIdx = 0;
			// Each pass numbers the current level, appends it and gathers the next level.
			// Activities already mapped or queued are skipped, so cycles still end the loop.
			while (forProcessList.Count > 0) {
				++iterationNumber;
				for (int i = 0; i < forProcessList.Count; ++i) {
					forProcessList[i].IterationNumber = iterationNumber;
					forProcessList[i].MappedIndex = arrayIdx;
					++arrayIdx;
				}

				// mapNextList is cleared at the end of every pass, so only the current level is
				// appended here.
				mapNextList.AddRange(forProcessList);
				MappedActivities.AddRange(mapNextList);
				forProcessList.Clear();

				// generate new nextNexList
				foreach (WorkflowProcessActivity mapNextActivity in mapNextList) {
					List<WorkflowProcessPath> outgoingPaths = FindOutgoingPaths(mapNextActivity);
					if (outgoingPaths != null) {
						foreach (WorkflowProcessPath path in outgoingPaths) {
							// Targets that are not among the loaded activities are ignored.
							int activityListIdxOfPath = FindActivityListIndex(Activities, path.RelatedId);
							if (activityListIdxOfPath != -1) {
								ActivityValidationWrap activityToValidate = Activities[activityListIdxOfPath];
								if (!MappedActivities.Contains(activityToValidate) && !forProcessList.Contains(activityToValidate))
									forProcessList.Add(activityToValidate);
							}
						}
					}
				}
				mapNextList.Clear();
			}

			// create iteration map on the maped activities
			_incomingPathMap = CreateJaggedArray<bool>(Activities.Count);
			for(int i = 0; i < MappedActivities.Count; ++i) {
				ActivityValidationWrap activityIterated = MappedActivities[i];
				List<WorkflowProcessPath> outgoingPaths = FindOutgoingPaths(activityIterated);
				if (outgoingPaths != null) {
					foreach (WorkflowProcessPath path in outgoingPaths) {
						int activityListIdxOfPath = FindActivityListIndex(MappedActivities, path.RelatedId);
						if (activityListIdxOfPath != -1) {
							_incomingPathMap[activityListIdxOfPath][i] = true;
						}
					}
				}
			}

			return true;
		}

		#endregion
		#region activity handling

		/// <summary>
		/// Filters Paths by source id with an ordinal match. It returns null when nothing matches
		/// or before initialization.
		/// </summary>
		internal List<WorkflowProcessPath> FindOutgoingPaths(WorkflowProcessActivity activity) {
			List<WorkflowProcessPath> returnItem = null;
			if (activity != null && IsInited) {
				returnItem = Paths.Where(pathItem => string.Equals(pathItem.SourceId, activity.Id, StringComparison.Ordinal)).ToList();
				if (returnItem.Count == 0)
					returnItem = null;
			}
			return returnItem;
		}

		/// <summary>
		/// Same as FindOutgoingPaths but matches the target end of each path.
		/// </summary>
		internal List<WorkflowProcessPath> FindIncomingPaths(WorkflowProcessActivity activity) {
			List<WorkflowProcessPath> returnItem = null;
			if (activity != null && IsInited) {
				returnItem = Paths.Where(pathItem => string.Equals(pathItem.RelatedId, activity.Id, StringComparison.Ordinal)).ToList();
				if (returnItem.Count == 0)
					returnItem = null;
			}
			return returnItem;
		}

		/// <summary>
		/// Linear ordinal search that returns the first match, or -1 for a null list, an empty id
		/// or no match.
		/// </summary>
		private static int FindActivityListIndex(IList<ActivityValidationWrap> activityList, string activityId) {
			int idxActivity = -1;
			if(activityList!=null && !String.IsNullOrEmpty(activityId)) {
				for(int i =0; i<activityList.Count; ++i) {
					if(String.Equals(activityList[i].Id, activityId, StringComparison.Ordinal)) {
						idxActivity = i;
						break;
					}
				}
			}
			return idxActivity;
		}

		internal WorkflowProcessActivity FindMappedActivity(string activityId) {
			if (!String.IsNullOrEmpty(activityId)) {
				int activityListIdx = FindActivityListIndex(MappedActivities, activityId);
				if (activityListIdx != -1)
					return MappedActivities[activityListIdx];
			}
			return null;
		}

		/// <summary>
		/// Returns the first activity in query order whose IsStart is set, or null.
		/// </summary>
		internal ActivityValidationWrap FindStartActivity() {
			if (IsInited) {
				foreach (ActivityValidationWrap activity in Activities) {
					if (activity.IsStart)
						return activity;
				}
			}

			return null;
		}

		#endregion

		#region restoration stuff

		/// <summary>
		/// Maps each path to the mapped activity it leads into and skips unmapped targets. It
		/// returns null when unmapped, for a null list, or when no target was found.
		/// </summary>
		internal List<WorkflowProcessActivity> GetRelatedPathActivities(List<WorkflowProcessPath> pathList) {
			List<WorkflowProcessActivity> returnItem = null;
			if (IsMapped && pathList != null) {
				returnItem = new List<WorkflowProcessActivity>();
				for (int i = 0; i < pathList.Count; ++i) {
					WorkflowProcessPath path = pathList[i];
					WorkflowProcessActivity relatedActivity = FindMappedActivity(path.RelatedId);
					if (relatedActivity != null)
						returnItem.Add(relatedActivity);
				}

				if (returnItem.Count == 0)
					returnItem = null;
			}

			return returnItem;
		}

		/// <summary>
		/// With no paths to run, the activity is only closed and its wrapper refreshed.
		/// </summary>
		internal void CompleteActivity(WorkflowProcessActivity currentActivity, ActivityAssignment currentAssignment, List<WorkflowProcessPath> listOfPathsToRun) {
			if (currentActivity == null)
				return;

			currentActivity.Close(currentAssignment, Process);
			// Reloading after Close lets later IsClosed checks on MappedActivities see the closed
			// state.
			RefreshMappedActivity(currentActivity.Id);

			if (listOfPathsToRun != null && listOfPathsToRun.Count > 0) {
				// This is read before the paths run and decides whether Paths and each target
				// wrapper are reloaded afterwards.
				bool isMapped = IsMapped;
				WorkflowProcessPath.RunThroughPathList(_db.InnDatabase, _workflow, _methodEvaluator, listOfPathsToRun, _errorLookup);

				if (isMapped) {
					RefreshProcessPaths();
					foreach (WorkflowProcessPath path in listOfPathsToRun) {
						RefreshMappedActivity(path.RelatedId);
					}
				}

				// Targets are looked up after the refresh, so restoration works on their reloaded
				// wrappers.
				List<WorkflowProcessActivity> relatedActivities = GetRelatedPathActivities(listOfPathsToRun);
				RestoreIfRequires(relatedActivities);
				// first deactivate and then Activate
				_workflow.ActivateActivities(relatedActivities, false);
				_workflow.ActivateActivities(relatedActivities, true);
			}
		}

		/// <summary>
		/// A null path passes a null list on, which only closes and refreshes the activity.
		/// </summary>
		internal void CompleteActivity(WorkflowProcessActivity closingActivity, ActivityAssignment assignment, WorkflowProcessPath pathToRun) {
			List<WorkflowProcessPath> pathList = null;
			if (pathToRun != null) {
				pathList = new List<WorkflowProcessPath>();
				pathList.Add(pathToRun);
			}
			CompleteActivity(closingActivity, assignment, pathList);
		}

		/// <summary>
		/// Builds an n-by-n array of default values (false for bool), or returns null when n is
		/// zero or negative.
		/// </summary>
		private static T[][] CreateJaggedArray<T>(int itemCount) {
			if(itemCount>0) {
				T[][] returnItem = new T[itemCount][];
				for (int i = 0; i < itemCount; ++i) {
					returnItem[i] = new T[itemCount];
				}
				return returnItem;
			}
			return null;
		}

		/// <summary>
		/// Walks from each closed input into one shared list, so no activity is taken twice; open
		/// inputs are skipped. Each closed input must be in MappedActivities, because the found
		/// index is used directly.
		/// </summary>
		internal List<WorkflowProcessActivity> FindRestorationCandidates(List<WorkflowProcessActivity> fromActivities) {
			if (IsMapped && fromActivities != null) {
				List<WorkflowProcessActivity> restoredActivities = new List<WorkflowProcessActivity>();
				for (int i = 0; i < fromActivities.Count; ++i) {
					if (fromActivities[i].IsClosed) {
						int mappedIdx = FindActivityListIndex(MappedActivities, fromActivities[i].Id);
						FindCandidateIteration(MappedActivities[mappedIdx], restoredActivities);
					}
				}

				return restoredActivities;
			}
			
			return null;
		}

		/// <summary>
		/// Depth-first walk that collects a closed activity, then follows its completed outgoing
		/// paths into closed targets. Example: A closed, A→B complete, B closed, B→C complete and C
		/// open collects A and B. The collected check also stops cycles, and the start activity is
		/// returned as given.
		/// </summary>
		internal WorkflowProcessActivity FindCandidateIteration(ActivityValidationWrap startActivity, List<WorkflowProcessActivity> restoredActivities) {
			WorkflowProcessActivity nextActivity = startActivity;
			if (!restoredActivities.Contains(startActivity) && startActivity.IsClosed) {
				// add startActivity to list - meaning we are closed and ready to clone
				restoredActivities.Add(startActivity);

				// go up the tree if paths are closed
				List<WorkflowProcessPath> outgoingPaths = FindOutgoingPaths(startActivity);
				for (int i = 0; outgoingPaths != null && i < outgoingPaths.Count; ++i) {

					// do we need to examine the path node
					if (outgoingPaths[i].IsComplete) {
						// go deeper if required
						int nextActivityIdx = FindActivityListIndex(MappedActivities, outgoingPaths[i].RelatedId);
						ActivityValidationWrap nextValidatedActivity = MappedActivities[nextActivityIdx];
						if (nextValidatedActivity.IsClosed && !restoredActivities.Contains(nextValidatedActivity))
							FindCandidateIteration(nextValidatedActivity, restoredActivities);
					}
				}
			}

			return nextActivity;
		}
		
		/// <summary>
		/// A null activity passes a null list on, which yields no candidates.
		/// </summary>
		internal void RestoreIfRequires(WorkflowProcessActivity fromActivity) {
			List<WorkflowProcessActivity> fromActivities = null;
			if (fromActivity != null) {
				fromActivities = new List<WorkflowProcessActivity>();
				fromActivities.Add(fromActivity);
			}
			RestoreIfRequires(fromActivities);
		}

		internal void RestoreIfRequires(List<WorkflowProcessActivity> fromActivities) {

			List<WorkflowProcessPath> pathsToProcess = new List<WorkflowProcessPath>();
			
			// 1. locate required activities as candidates

			List<WorkflowProcessActivity> restorationCandidates = FindRestorationCandidates(fromActivities) ?? new List<WorkflowProcessActivity>();
			foreach (WorkflowProcessActivity activity in restorationCandidates) {
				// INCOMING paths
				List<WorkflowProcessPath> tempPaths = FindIncomingPaths(activity);
				if (tempPaths != null) {
					foreach (WorkflowProcessPath path in tempPaths) {
						// A path between two candidates is found from both ends, so duplicates are
						// dropped here.
						if (!pathsToProcess.Contains(path))
							pathsToProcess.Add(path);
					}
				}

				// OUTGOING paths
				tempPaths = FindOutgoingPaths(activity);
				if (tempPaths != null) {
					foreach (WorkflowProcessPath path in tempPaths) {
						if (!pathsToProcess.Contains(path))
							pathsToProcess.Add(path);
					}
				}

				// CLONING
				WorkflowProcessActivity closedWPA = activity.Clone(Process.Id);
				// ClonedAs tells the path loop below to point that end at the clone.
				activity.ClonedAs = closedWPA;
			}

			// .. apply paths to WPA's
			List<String> pathList = new List<String>();
			foreach (WorkflowProcessPath path in pathsToProcess) {
				// Example: A open, B closed and cloned to B', path A→B complete, and path B→C. A→B
				// becomes A→B' and is queued for completion; B→C becomes B'→C and is not queued,
				// because its source was cloned.
				bool queue = false;

				WorkflowProcessActivity sourceWP = FindMappedActivity(path.SourceId);
				string sourceId;
				// check if it was cloned
				if (sourceWP.ClonedAs == null) {
					sourceId = sourceWP.Id;
					queue = path.IsComplete;
				} else {
					sourceId = sourceWP.ClonedAs.Id;
				}

				WorkflowProcessActivity relatedWP = FindMappedActivity(path.RelatedId);
				string relatedId;
				// check if it was cloned
				if (relatedWP.ClonedAs == null) {
					relatedId = relatedWP.Id;
				} else {
					relatedId = relatedWP.ClonedAs.Id;
				}

				String clonedPathItemId;
				if (sourceWP.IsClosed && sourceWP.ClonedAs == null) {
					// this is done for path incoming from a closed activity in order to keep the closed activity closed
					// the issue was that when the outgoing path was removed, the activity was reactivated again
					clonedPathItemId = path.CloneWithPermissionsFaked(_db, _cacheItemType, _cacheProperties, _errorLookup, _guid, _workflow, _addItem, _getItem, sourceId, relatedId);
				} else {
					clonedPathItemId = path.Clone(_errorLookup, _cacheItemType, _cacheProperties, _guid, _workflow, _addItem, _getItem, sourceId, relatedId);
				}

				if (queue)
					pathList.Add(clonedPathItemId);
			}

			// Completes all queued re-created paths in one call, possibly with an empty array.
			_workflow.CompletePaths(pathList.ToArray());
		}

		#endregion
		#endregion
	}
}
