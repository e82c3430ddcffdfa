using System;
using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core.MetadataCacheService
{
    /// <summary>
    /// Class is used to get cache configuration for Innovator instance.</summary>
    internal class GetMetadata : GetItemForCache
    {
        /// <summary>Constructor</summary>
        /// <param name="callContext">Call context</param>
        /// <exception cref="System.ArgumentNullException">'callContext' is null.</exception>
        internal GetMetadata(ICallContextInternal callContext): base(callContext)
        {}

        /// <summary>This method returns item types</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetItemTypesMetadata()
        {
            ItemTypeRequestController irc = new ItemTypeRequestController(CCO, false);
            return GetResultXml(irc);
        }

        /// <summary>This method returns relationship types</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetRelationshipTypesMetadata()
        {
            RelationshipTypeRequestController rc = new RelationshipTypeRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns forms</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetFormsMetadata()
        {
            FormRequestController rc = new FormRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns client methods</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetClientMethodsMetadata()
        {
            ClientMethodRequestController rc = new ClientMethodRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns lists</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetListsMetadata()
        {
            ListRequestController rc = new ListRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns identity</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetIdentitiesMetadata()
        {
            IdentityRequestController rc = new IdentityRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns serachmode</summary>
        /// <returns>object IResponse</returns>
        internal IResponse GetLastModifiedSearchModeDate()
        {
            SearchModeRequestController rc = new SearchModeRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns uis</summary>
        /// <returns>object Response</returns>
        internal IResponse GetConfigurableUiMetadata()
        {
            ConfigurableUiRequestController rc = new ConfigurableUiRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns WindowsSectionControls</summary>
        /// <returns>object Response</returns>
        internal IResponse GetWindowsSectionControlsMetadata()
        {
            GetWindowsSectionControlsRequestController rc = new GetWindowsSectionControlsRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns PresentationConfiguration</summary>
        /// <returns>object Response</returns>
        internal IResponse GetPresentationConfigurationMetadata()
        {
            PresentationConfigurationRequestController rc = new PresentationConfigurationRequestController(CCO, false);
            return GetResultXml(rc);
        }

        /// <summary>This method returns CommandBarSection</summary>
        /// <returns>object Response</returns>
        internal IResponse GetCommandBarSectionMetadata()
        {
            CommandBarSectionRequestController rc = new CommandBarSectionRequestController(CCO, false);
            return GetResultXml(rc);
        }

        internal IResponse GetContentTypeByDocumentItemTypeMetadata()
        {
            ContentTypeByDocumentItemTypeRequestController rc = new ContentTypeByDocumentItemTypeRequestController(this.CCO, false);
            return this.GetResultXml(rc);
        }

        internal IResponse GetAllClientMethodsMetadata()
        {
            ClientMethodsRequestController rc = new ClientMethodsRequestController(this.CCO, false);
            return this.GetResultXml(rc);
        }

        internal IResponse GetAllXClassificationTreesMetadata()
        {
            var controller = new XClassificationTreeRequestController(CCO, false);
            return GetResultXml(controller);
        }
    }
}
