/*
 * Declares life cycle operations on items: map lookup by id, default life cycle assignment, reset,
 * state setting, promotion and next-state queries. Several come in two forms, one taking typed
 * arguments and one taking request and response XmlDocuments.
 */
using Aras.Server.Core.ChangeTracker;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ILifecycle
    {
        void Initialize();
        LifeCycleMapInfo GetLcMapById(string id);
        /// <summary>
        /// Both documents are passed by ref here, unlike the two-document overload further down.
        /// Callers must therefore pass variables that the implementation may reassign.
        /// </summary>
        void SetDefaultLifecycle(ref XmlDocument inDom, ref XmlDocument outDom, bool temporaryFlag);
        /// <summary>
        /// The input maps string pairs to sets of strings, and the result maps strings to
        /// ResetDefaultLifecycleInfo. The reset type is an enum nested in that class.
        /// </summary>
        Dictionary<string, ResetDefaultLifecycleInfo> ResetLifecycle_DefaultImplementation(ItemTypeInfo itemType,
            Dictionary<Tuple<string, string>, HashSet<string>> itemsToProcess, ResetDefaultLifecycleInfo.LifecycleResetType resetType, bool temporaryFlag);
        void SetItemState(ItemTypeInfo itemTypeDef, IList<string> idlist, string transitionId, string newStateId, SetItemStateInstructions instructions);
        ActionCommentParams GetActionParams4History(Actions act, string oldStateId, string newStateId, string oldLcMapId, string newLcMapId);
        void PromoteItem(string type, string id, string toState, string comments);
        void PromoteItem(string type, string[] idlist, string toState, string comments);
        void SetDefaultLifecycle(XmlDocument inDom, XmlDocument outDom);
        void GetItemNextStates(XmlDocument inDom, XmlDocument outDom);
        void ResetLifecycle(XmlDocument inDom, XmlDocument outDom);
        void PromoteItem(XmlDocument inDom, XmlDocument outDom);
    }
}
