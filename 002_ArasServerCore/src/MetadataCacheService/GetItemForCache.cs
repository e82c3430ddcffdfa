/*
 * Fetches cacheable metadata responses. Each getter builds one kind of request controller over the
 * shared call context with the flag set to true, then hands it to GetResultXml, which runs
 * ProcessRequest and returns its IResponse. GetMetadata derives from this class, builds the same
 * controllers with the flag set to false, and reuses CCO and GetResultXml. The constructor must
 * receive a non-null context before any getter can run.
 */
using System;
using System.Threading;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetadataCacheService
{
    /// <summary>
    /// Instances hold only the context, and the getters keep no state between calls.
    /// </summary>
    internal class GetItemForCache
    {
        /// <summary>
        /// Call context interface
        /// </summary>
        protected ICallContextInternal CCO;

        /// <summary>Constructor</summary>
        /// <param name="Context">Call context</param>
        /// <exception cref="System.ArgumentNullException">'Context' is null.</exception>
        internal GetItemForCache(ICallContextInternal Context)
        {
            // Failing at construction means no getter can later dereference a null CCO.
            if (Context == null) throw new ArgumentNullException("Context");
            CCO = Context;
        }

        /// <summary>This method returns item type</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetItemType()
        {
            // A new controller is built on every call, so nothing from an earlier request is
            // carried over.
            ItemTypeRequestController irc = new ItemTypeRequestController(CCO, true);
            return GetResultXml(irc);
        }

        /// <summary>This method returns relationship type</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetRelationshipType()
        {
            RelationshipTypeRequestController rc = new RelationshipTypeRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns form</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetForm()
        {
            FormRequestController rc = new FormRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns client method</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetClientMethod()
        {
            ClientMethodRequestController rc = new ClientMethodRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns identity</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetIdentity()
        {
            IdentityRequestController rc = new IdentityRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns searchmode</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetSearchMode()
        {
            SearchModeRequestController rc = new SearchModeRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns list</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetList()
        {
            ListRequestController rc = new ListRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns uis</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetConfigurableUi()
        {
            ConfigurableUiRequestController rc = new ConfigurableUiRequestController(CCO, true);
            return GetResultXml(rc);
        }
        /// <summary>This method returns Windows Section Controls</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetWindowsSectionControls()
        {
            GetWindowsSectionControlsRequestController rc = new GetWindowsSectionControlsRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns PresentationConfiguration</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetPresentationConfiguration()
        {
            PresentationConfigurationRequestController rc = new PresentationConfigurationRequestController(CCO, true);
            return GetResultXml(rc);
        }

        /// <summary>This method returns CommandBarSection</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetCommandBarSection()
        {
            CommandBarSectionRequestController rc = new CommandBarSectionRequestController(CCO, true);
            return GetResultXml(rc);
        }
        /// <summary>
        /// Every getter here and in GetMetadata goes through this method; the only handling it adds
        /// is tracing a thread abort.
        /// </summary>
        internal IResponse GetResultXml(IInnovatorRequestController rc)
        {
            try
            {
                return rc.ProcessRequest();
            }
            catch (ThreadAbortException e)
            {
                // The abort message is traced through ContextII before the exception is rethrown;
                // other exception types pass through without a trace.
                CCO.ContextII.WriteTrace("Exception", e.Message);
                // A bare throw keeps the original stack trace, and on .NET Framework a
                // ThreadAbortException is raised again at the end of the catch block in any case.
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as the getters above, written with explicit this qualifiers.
        /// </summary>
        internal IResponse GetContentTypeByDocumentItemType()
        {
            ContentTypeByDocumentItemTypeRequestController rc = new ContentTypeByDocumentItemTypeRequestController(this.CCO, true);
            return this.GetResultXml(rc);
        }

        internal IResponse GetAllClientMethods()
        {
            ClientMethodsRequestController rc = new ClientMethodsRequestController(this.CCO, true);
            return this.GetResultXml(rc);
        }

        internal IResponse GetAllXClassificationTrees()
        {
            // Depending on IfGetItem, this controller's GetResponse returns either the fully
            // serialized trees or only a last-modified date.
            var controller = new XClassificationTreeRequestController(CCO, true);
            return GetResultXml(controller);
        }
    }
}
