/*
 * Reads a stored file representation into a FileRepresentationInfo, builds the AML get request
 * that loads representations with their type and files, and checks a FileRepresentationInfo before
 * its representation files are attached to a master file. ValidateRepresentation runs in a fixed
 * order: the local checks on ids come first, then the cached type configuration, then server
 * queries for file types, and last the two queries that stop a file from being both a master and a
 * representation file. Every rule that fails throws an InnovatorServerException whose message
 * comes from the error lookup, so the first failed check ends validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core;

using Innovator = Aras.IOM.Innovator;
using Item = Aras.IOM.Item;

namespace Aras.Server.FileRepresentations
{
    /// <summary>
    /// Provides access services to the operations of the file representation.
    /// </summary>
    internal class FileRepresentation : IFileRepresentation
    {
        /// <summary>
        /// Builds and applies every AML request in this class, both the returned request and the
        /// validation queries.
        /// </summary>
        private readonly Innovator _innovator;
        /// <summary>
        /// Supplies the cached configuration of a representation type: active flag, required master
        /// file type (SourceId) and supported file types.
        /// </summary>
        private readonly ICacheFileRepresentations _cacheFileRepresentation;
        /// <summary>
        /// Used with _cacheXProperties only to find the extended properties allowed on
        /// fr_Representation, which join the request's select list.
        /// </summary>
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        /// <summary>
        /// Pulls related item ids out of an item's XML node by property name.
        /// </summary>
        private readonly Core.Abstractions.Internal.IGetItem _getItem;
        /// <summary>
        /// Turns error keys such as "fr_MasterFileIdIsNotSpecified" into the messages passed to
        /// InnovatorServerException.
        /// </summary>
        private readonly Core.Abstractions.Internal.IErrorLookup _errorLookup;
        /// <summary>
        /// Grants a temporary identity so the master file's file_type can be read by users who are
        /// not administrators.
        /// </summary>
        private readonly Core.Abstractions.Internal.ISecurityPermissions _secPermissions;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileRepresentation"/> class.
        /// </summary>
        public FileRepresentation(
            Innovator innovator,
            ICacheFileRepresentations cacheFileRepresentation,
            ICacheItemType cacheItemType,
            ICacheXProperties cacheXProperties,
            Core.Abstractions.Internal.IGetItem getItem,
            Core.Abstractions.Internal.IErrorLookup errorLookup,
            Core.Abstractions.Internal.ISecurityPermissions secPermissions)
        {
            // The dependencies are stored as given, without null checks.
            _innovator = innovator;
            _cacheFileRepresentation = cacheFileRepresentation;
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _secPermissions = secPermissions;
        }

        /// <summary>
        /// Gets the representation information.
        /// </summary>
        /// <param name="representationItem">The item from which to retrieve information.</param>
        /// <returns>
        /// The file representation information.
        /// </returns>
        public FileRepresentationInfo GetFileRepresentationInfo(Item representationItem)
        {
            // The master file is the representation's source_id.
            string masterFileId = _getItem.GetRelId(representationItem.node, "source_id");

            string repTypeId = _getItem.GetRelId(representationItem.node, "representation_type_id");

            // Each fr_RepresentationFile relationship adds its related_id to the array, in the
            // order the relationships appear on the item.
            var repFileRels = representationItem.getRelationships("fr_RepresentationFile");
            int repFileCount = repFileRels.getItemCount();
            string[] repFileIds = new string[repFileCount];
            for (int i = 0; i < repFileCount; i++)
            {
                var repFileRel = repFileRels.getItemByIndex(i);
                repFileIds[i] = _getItem.GetRelId(repFileRel.node, "related_id");
            }

            return new FileRepresentationInfo(masterFileId, repTypeId, repFileIds);
        }

        /// <summary>
        /// Gets the request object for representation retrieval.
        /// </summary>
        /// <returns>
        /// The file representation item get request.
        /// </returns>
        Item IFileRepresentation.GetFileRepresentationRequest(FileRepresentationRequestOptions options)
        {
            // A null options object is treated like default options, so the request still gets
            // built.
            options ??= new FileRepresentationRequestOptions();

            // The properties from the caller go on first, then isCriteria is written as "1" or
            // "0".
            Item representation = _innovator.newItem("fr_Representation", "get");
            AddPropertiesToItem(representation, options.RepresentationProperties);
            representation.setAttribute("isCriteria", options.IsCriteriaRepresentation ? "1" : "0");

            // The select list is the three fixed columns followed by the allowed extended property
            // names; an extended property xp_a gives "id,representation_type_id,source_id,xp_a".
            var repProperties  = GetFileRepresentationProperties(_cacheItemType, _cacheXProperties);
            representation.setAttribute("select", string.Join(",", repProperties));

            // The type is nested as a property item, so the result carries name, description and
            // is_active for each representation.
            Item repType = _innovator.newItem("fr_RepresentationType", "get");
            repType.setAttribute("select", "name,description,is_active");
            AddPropertiesToItem(repType, options.RepresentationTypeProperties);
            representation.setPropertyItem("representation_type_id", repType);

            // The file relationship is nested under the representation, and the file request built
            // by FileRepresentationUtils is nested under it as related_id.
            Item repFileRel = representation.createRelationship("fr_RepresentationFile", "get");
            repFileRel.setAttribute("select", "related_id");
            AddPropertiesToItem(repFileRel, options.RepresentationFileProperties);

            Item repFile = FileRepresentationUtils.CreateFileRequest(_innovator, string.Empty);
            repFileRel.setPropertyItem("related_id", repFile);

            return representation;
        }

        /// <summary>
        /// Looks up fr_Representation by name to get its item type id, then returns the names of
        /// the extended properties explicitly allowed for that id.
        /// </summary>
        private static string[] GetFileRepresentationXProperties(ICacheItemType cacheItemType, ICacheXProperties cacheXProperties)
        {
            var repTypeInfo = cacheItemType.GetItemType(Core.CriteriaType.Name, "fr_Representation");
            var xPropList = cacheXProperties.GetExplicitAllowedXPropertiesList(repTypeInfo.Id);

            return xPropList.Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// Puts the fixed columns first and appends the extended property names after them in a new
        /// array.
        /// </summary>
        private static string[] GetFileRepresentationProperties(ICacheItemType cacheItemType, ICacheXProperties cacheXProperties)
        {
            string[] repProperties = new string[]
            {
                "id",
                "representation_type_id",
                "source_id",
            };
            string[] repXProperties = GetFileRepresentationXProperties(cacheItemType, cacheXProperties);

            var repAllProperties = new string[repProperties.Length + repXProperties.Length];
            repProperties.CopyTo(repAllProperties, 0);
            repXProperties.CopyTo(repAllProperties, repProperties.Length);
            return repAllProperties;
        }

        /// <summary>
        /// Validates that the file representations can be set for the file.
        /// </summary>
        public void ValidateRepresentation(FileRepresentationInfo representationInfo)
        {
            // validate the rep type
            string representationTypeId = representationInfo.RepresentationTypeId;
            // The id must be present before the cache lookup below, which needs it as a key.
            ValidateRepresentationTypeId(representationTypeId);

            // get rep type configuration
            FileRepresentationTypeInfo representationType = _cacheFileRepresentation.GetFileRepresentationTypeInfo(representationTypeId);

            ValidateRepresentationTypeActive(representationType);

            // validate master file
            string masterFileId = representationInfo.MasterFileId;
            // The master file id is checked before it is used as a key in the file type query.
            ValidateMasterFileId(masterFileId);

            // The master file's type must be equal, ordinally, to the SourceId of the
            // representation type.
            string masterFileTypeId = GetMasterFileTypeId(masterFileId);
            ValidateMasterFileType(masterFileTypeId, representationType.SourceId);

            // validate rep files
            var fileIds = representationInfo.RepresentationFileIds;
            // An empty list and any blank id are both rejected before any query uses the ids.
            ValidateRepresentationFileIds(fileIds);

            // Types that list no supported file types skip this query, so files of any type are
            // accepted.
            if (representationType.SupportFileTypeIds.Length != 0)
            {
                var fileTypesIds = GetFileTypeIds(fileIds);
                ValidateSupportedFileTypes(fileTypesIds, representationType.SupportFileTypeIds);
            }

            // The two cross-use queries run last, after every cheaper check has passed.
            ValidateThatRepresentationFileIsNotAlreadyMasterFile(fileIds);
            ValidateThatMasterFileIsNotAlreadyRepresentationFile(masterFileId);
        }

        /// <summary>
        /// Property names that are null or whitespace are skipped. For the others the value is set,
        /// followed by any XML attributes given for that property.
        /// </summary>
        private static void AddPropertiesToItem(Item item, IDictionary<string, FileRepresentationRequestOptions.PropertyValue> properties)
        {
            foreach (var nameValue in properties)
            {
                string attr = nameValue.Key;

                if (string.IsNullOrWhiteSpace(attr))
                {
                    continue;
                }

                item.setProperty(attr, nameValue.Value.Value);

                if (nameValue.Value.Attributes != null)
                {
                    foreach (var nameValue2 in nameValue.Value.Attributes)
                    {
                        item.setPropertyAttribute(attr, nameValue2.Key, nameValue2.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the representation type id is null or empty.
        /// </summary>
        private void ValidateRepresentationTypeId(string representationTypeId)
        {
            if (string.IsNullOrEmpty(representationTypeId))
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationTypeIdIsNotSpecified"));
            }
        }

        /// <summary>
        /// Throws when the cached type configuration has IsActive set to false.
        /// </summary>
        private void ValidateRepresentationTypeActive(FileRepresentationTypeInfo representationType)
        {
            if (!representationType.IsActive)
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationTypeIsNotActive"));
            }
        }

        private void ValidateMasterFileId(string masterFileId)
        {
            if (string.IsNullOrEmpty(masterFileId))
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_MasterFileIdIsNotSpecified"));
            }
        }

        /// <summary>
        /// Throws on an empty id array, or on the first id in it that is null or empty.
        /// </summary>
        private void ValidateRepresentationFileIds(string[] representationFileIds)
        {
            if (representationFileIds.Length == 0)
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationFilesAreMissing"));
            }
            foreach (string representationFileId in representationFileIds)
            {
                if (string.IsNullOrEmpty(representationFileId))
                {
                    throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationFileIdIsNotSpecified"));
                }
            }
        }

        /// <summary>
        /// A missing master file type is reported as not defined before the ordinal comparison;
        /// otherwise a type other than the required one reports a mismatch.
        /// </summary>
        private void ValidateMasterFileType(string masterFileTypeId, string representationFileTypeId)
        {
            if (string.IsNullOrEmpty(masterFileTypeId))
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_MasterFileTypeIsNotDefined"));
            }
            if (string.Compare(representationFileTypeId, masterFileTypeId, StringComparison.Ordinal) != 0)
            {
                throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_MasterAndRepFileTypesMismatch"));
            }
        }

        /// <summary>
        /// Every returned file type must be non-empty and appear in the supported list, where
        /// Contains uses ordinal string equality.
        /// </summary>
        private void ValidateSupportedFileTypes(IEnumerable<string> fileTypeIds, string[] supportedFileTypeIds)
        {
            if (supportedFileTypeIds.Length != 0) // supported type can be defined, so need to check
            {
                foreach (string fileTypeId in fileTypeIds)
                {
                    if (string.IsNullOrEmpty(fileTypeId))
                    {
                        throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationFileTypeIsNotDefined"));
                    }
                    if (!supportedFileTypeIds.Contains(fileTypeId))
                    {
                        throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationFileTypeIsNotSupported"));
                    }
                }
            }
        }

        /// <summary>
        /// Looks for any fr_RepresentationFile whose related file is the master file; one match
        /// means the master is already used as a representation file.
        /// </summary>
        private void ValidateThatMasterFileIsNotAlreadyRepresentationFile(string masterFileId)
        {
            var item = _innovator.newItem("fr_RepresentationFile", "get");
            item.setAttribute("select", "related_id");
            var file = _innovator.newItem("File", "get");
            file.setAttribute("select", "id");
            file.setProperty("id", masterFileId);
            item.setPropertyItem("related_id", file);
            item = item.apply();

            // isEmpty is tested before isError because a get that finds nothing comes back as an
            // error item, and here no match means the check passes.
            if (item.isEmpty())
            {
                return; // pass
            }

            if (item.isError())
            {
                throw new Core.InnovatorServerException(item.dom);
            }
            throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_MasterFileIsAlreadyRepresentationFile"));
        }

        /// <summary>
        /// One "in" query on source_id over the comma-joined ids: any representation whose master
        /// is one of these files makes validation fail.
        /// </summary>
        private void ValidateThatRepresentationFileIsNotAlreadyMasterFile(IEnumerable<string> fileIds)
        {
            var item = _innovator.newItem("fr_Representation", "get");
            item.setAttribute("select", "source_id");
            item.setProperty("source_id", string.Join(",", fileIds));
            item.setPropertyCondition("source_id", "in");
            item = item.apply();

            if (item.isEmpty())
            {
                return; // pass
            }

            if (item.isError())
            {
                throw new Core.InnovatorServerException(item.dom);
            }
            throw new Core.InnovatorServerException(_errorLookup.Lookup("fr_RepresentationFileIsAlreadyMasterFile"));
        }

        /// <summary>
        /// The grant is disposed when the using block ends, so the identity covers only the file
        /// type query.
        /// </summary>
        private string GetMasterFileTypeId(string masterFileId)
        {
            // grant temporary permissions to read file_type for non-administrator identities
            using (_secPermissions.GrantIdentity(Core.SysIdentities.FileAdministrators))
            {
                return GetFileTypeId(masterFileId);
            }
        }

        /// <summary>
        /// Returns the first file_type found, or null when the query finds no file;
        /// ValidateMasterFileType then reports that null as an undefined type.
        /// </summary>
        private string GetFileTypeId(string fileId)
        {
            return GetFileTypeIds(new[] { fileId })
                .FirstOrDefault();
        }

        /// <summary>
        /// Reads file_type for every id in a single idlist query, gives back one entry per returned
        /// item, and throws the server's error response as an exception.
        /// </summary>
        private string[] GetFileTypeIds(IEnumerable<string> fileIds)
        {
            var file = _innovator.newItem("File", "get");
            file.setAttribute("select", "file_type");
            file.setAttribute("idlist", string.Join(",", fileIds));
            file = file.apply();

            if (file.isError())
            {
                throw new Core.InnovatorServerException(file.dom);
            }

            int filesCount = file.getItemCount();
            string[] fileTypeIds = new string[filesCount];
            for (int i = 0; i < filesCount; i++)
            {
                var fileTypeId = file.getItemByIndex(i).getProperty("file_type");
                fileTypeIds[i] = fileTypeId;
            }
            return fileTypeIds;
        }
    }
}
