/*
 * Answers two permission questions about file representations: whether the current user's identity
 * list contains one of the two file-representation identities, and whether the user may add a
 * given representation. The add check reads the representation's source_id as the master file id
 * and looks up every container item that holds that file. It succeeds as soon as the user can
 * update any one of those containers. Any failure inside that search, not only a denied
 * permission, is reported as an InsufficientPermissionsException naming the representation's type
 * and id.
 */
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.FileRepresentations
{
    internal class FileRepresentationPermissions : IFileRepresentationPermissions
    {
        /// <summary>
        /// These are the identities looked up in the current user's identity list by
        /// IsUserMemberOfAnyFileRepresentationIdentity.
        /// </summary>
        private static readonly string[] SpecialIdentities =
        {
            SysIdentities.FileRepresentationManager,
            SysIdentities.FileRepresentationAdmin,
        };

        private readonly IPermissions _permissions;
        private readonly ICacheItemType _cacheItemType;
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IFileContainerLocator _fileContainerLocator;

        public FileRepresentationPermissions(
            IPermissions permissions,
            ICacheItemType cacheItemType,
            IGetItem getItem,
            IErrorLookup errorLookup,
            IFileContainerLocator fileContainerLocator)
        {
            _permissions = permissions;
            _cacheItemType = cacheItemType;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _fileContainerLocator = fileContainerLocator;
        }

        public bool IsUserMemberOfAnyFileRepresentationIdentity()
            => _permissions.CurrentSecurityPermissions.IdentityListHasId(SpecialIdentities);

        /// <exception cref="InnovatorServerException">
        /// File represented by Source reference of the Representation is not specified.
        /// </exception>
        /// <exception cref="InsufficientPermissionsException">
        /// Insufficient Permissions: Create permission of Representation with Id {id}
        /// </exception>
        public void CheckCanAddPermission(Item representation)
        {
            // source_id is read as a related id from the item's XML node and names the master file
            // this representation derives from.
            string masterFileId = _getItem.GetRelId(representation.node, "source_id");

            // A missing master file id is reported as its own error, before any container or
            // permission lookup is made.
            if (string.IsNullOrEmpty(masterFileId))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("fr_MasterFileIdIsNotSpecified"));
            }

            // The catch has no filter, so any exception from the check, such as a
            // PermissionsException or a lookup failure, becomes a CanAdd failure for this
            // representation.
            try
            {
                CheckUpdatePermissionForBusinessObjectOfMasterFile(masterFileId);
            }
            catch
            {
                var failedPermissionDetails = new FailedPermissionDetails(
                    PermissionType.CanAdd,
                    representation.getType(),
                    new List<string> { representation.getID() });
                throw InsufficientPermissionsException.Create(_errorLookup, failedPermissionDetails);
            }
        }

        /// <summary>
        /// Passes if the user can update at least one container that holds the file; containers
        /// whose item type is not found in the cache are skipped. If the file has no containers, or
        /// none of them is updatable, PermissionsException is thrown.
        /// </summary>
        private void CheckUpdatePermissionForBusinessObjectOfMasterFile(string fileId)
        {
            var relatedDocuments = _fileContainerLocator.GetByFileId(new[] { fileId });
            foreach (var relatedDocument in relatedDocuments)
            {
                var documentType = _cacheItemType.TryGetItemType(CriteriaType.Id, relatedDocument.ContainerTypeId);
                if (documentType is null)
                {
                    continue;
                }

                // Each container is checked on its own with a one-element id array; the first
                // success ends the search.
                if (_permissions.HasPermissions(documentType, new[] { relatedDocument.ContainerId }, PermissionType.CanUpdate))
                {
                    return;
                }
            }

            throw new PermissionsException();
        }
    }
}
