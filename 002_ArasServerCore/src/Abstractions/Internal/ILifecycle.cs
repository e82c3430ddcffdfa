/*
 * Declares the lifecycle operations the server core uses internally: map lookup, default-lifecycle
 * assignment, reset, state setting, history parameters and promotion. Several operations come in
 * two shapes: one takes typed arguments, the other takes a request XmlDocument and a response
 * XmlDocument.
 */
using Aras.Server.Core.ChangeTracker;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ILifecycle
    {
        LifeCycleMapInfo GetLcMapById(string id);

        /// <summary>
        /// Both documents are passed by ref, so an implementation may swap the caller's instances.
        /// temporaryFlag has no counterpart in the two-document overload below.
        /// </summary>
        void SetDefaultLifecycle(ref XmlDocument inDom, ref XmlDocument outDom, bool temporaryFlag);

        Dictionary<string, ResetDefaultLifecycleInfo> ResetLifecycle_DefaultImplementation(ItemTypeInfo itemType,
            Dictionary<Tuple<string, string>, HashSet<string>> itemsToProcess,
            ResetDefaultLifecycleInfo.LifecycleResetType resetType,
            bool temporaryFlag);

        void SetItemState(ItemTypeInfo itemTypeDef, IList<string> idlist, string transitionId, string newStateId, SetItemStateInstructions instructions);

        ActionCommentParams GetActionParams4History(Actions act, string oldStateId, string newStateId, string oldLcMapId, string newLcMapId);

        void PromoteItem(string type, string id, string toState, string comments);

        /// <summary>
        /// Takes one toState and one comments value for the whole id array.
        /// </summary>
        void PromoteItem(string type, string[] idlist, string toState, string comments);

        /// <summary>
        /// The explicit public modifier grants no wider access than the other members, because the
        /// enclosing interface is internal.
        /// </summary>
        public void SetDefaultLifecycle(XmlDocument inDom, XmlDocument outDom);

        public void GetItemNextStates(XmlDocument inDom, XmlDocument outDom);
        
        public void ResetLifecycle(XmlDocument inDom, XmlDocument outDom);

        /// <summary>
        /// Resets the request's items as resetType says; temporaryFlag skips the admin check, and
        /// doGetItem returns the reset items instead of their idlist.
        /// </summary>
        void ResetLifecycle(XmlDocument inDom, XmlDocument outDom, ResetDefaultLifecycleInfo.LifecycleResetType resetType, bool temporaryFlag, bool doGetItem);

        public void PromoteItem(XmlDocument inDom, XmlDocument outDom);
    }
}
