/*
 * Queues work during a transaction, such as post methods, promote and workflow emails, and
 * permissions and relationships to check, then runs or sends what is queued. The Has members
 * report whether anything of each kind is queued.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ITransaction
    {
        bool TransactionAddPromoteEmail(string stateId, string transactionId, string reqXml);
        void TransactionAddPostMethod(XmlElement item, string action, string newStateId, string transitionId);
        void TransactionAddPermissionToCheck(string sourceId, string isDefault);
        /// <summary>
        /// sourceId is passed by ref, so the implementation may change the caller's variable.
        /// </summary>
        void TransactionAddRelToCheckIfNeed(RelationshipTypeInfo reltype, ref string sourceId);
        void AddWorkflowEmail(WorkflowEmail emailPropsDict);
        /// <summary>
        /// Pairs with UnlockMerge below, which takes no key.
        /// </summary>
        void LockMergeForKey(string key);
        void TransactionExecutePostMethods();
        void TransactionSendPromoteEmails();
        void TransactionSendWorkflowEmails();
        void TransactionCheckItemsRelationshipsInternal();
        void UnlockMerge();
        bool HasPostMethods();
        bool HasPromoteEmails();
        bool HasWorkflowEmails();
    }
}
