/*
 * Declares add calls for promote emails, post methods, permissions and relationships to check, and
 * workflow emails. It pairs them with execute, send and check calls, and with Has tests for three
 * kinds of pending work. A merge lock is taken per key and released by UnlockMerge.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ITransaction
    {
        bool TransactionAddPromoteEmail(string stateId, string transactionId, string reqXml);
        void TransactionAddPostMethod(XmlElement item, string action, string newStateId, string transitionId);
        void TransactionAddPermissionToCheck(string sourceId, string isDefault);
        /// <summary>
        /// sourceId is passed by ref, so the implementation may change the caller's value.
        /// </summary>
        void TransactionAddRelToCheckIfNeed(RelationshipTypeInfo reltype, ref string sourceId);
        void AddWorkflowEmail(WorkflowEmail emailPropsDict);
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
