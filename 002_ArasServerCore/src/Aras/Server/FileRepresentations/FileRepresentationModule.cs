/*
 * Bundles three file-representation services behind one object that implements all three
 * interfaces, building each inner implementation from the dependencies passed to the constructor.
 * The constructor creates one Innovator over the connection and hands it to both the
 * representation service and the xProperty service, while the permission service gets the whole
 * IPermissions object. Every interface member is implemented explicitly and forwards its arguments
 * unchanged to the matching inner service. As a result, callers reach these members only through
 * an interface-typed reference, not through a FileRepresentationModule variable.
 */
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Files;

namespace Aras.Server.FileRepresentations
{
    internal class FileRepresentationModule :
        IFileRepresentation,
        IFileRepresentationXProperties,
        IFileRepresentationPermissions
    {
        /// <summary>
        /// Each field holds the implementation that answers calls for one interface; all three are
        /// set once in the constructor and never replaced.
        /// </summary>
        private readonly IFileRepresentation _fileRepresentation;
        private readonly IFileRepresentationXProperties _fileRepresentationXProperties;
        private readonly IFileRepresentationPermissions _fileRepresentationPermissions;

        public FileRepresentationModule(
            IServerConnection connection,
            IPermissions permissions,
            ICacheFileRepresentations cacheFileRepresentations,
            ICacheItemType cacheItemType,
            ICacheXProperties cacheXProperties,
            IGetItem getItem,
            IErrorLookup errorLookup,
            IFileContainerLocator fileContainerLocator)
        {
            // A single Innovator is shared by the two services below, so both send their requests
            // over the same connection.
            var innovator = new Innovator(connection);
            // The representation and xProperty services receive the value of
            // CurrentSecurityPermissions as it is read here, at construction time.
            _fileRepresentation = new FileRepresentation(
                innovator,
                cacheFileRepresentations,
                cacheItemType,
                cacheXProperties,
                getItem,
                errorLookup,
                permissions.CurrentSecurityPermissions);

            _fileRepresentationXProperties = new FileRepresentationXProperties(
                innovator,
                cacheItemType,
                cacheXProperties,
                getItem,
                errorLookup,
                permissions.CurrentSecurityPermissions);

            // The permission service gets the full IPermissions because it needs both the current
            // identity list and the HasPermissions check on item types.
            _fileRepresentationPermissions = new FileRepresentationPermissions(
                permissions,
                cacheItemType,
                getItem,
                errorLookup,
                fileContainerLocator);
        }

        /// <summary>
        /// Like every member below, this adds no logic of its own and returns whatever the inner
        /// service returns or throws.
        /// </summary>
        FileRepresentationInfo IFileRepresentation.GetFileRepresentationInfo(Item representationItem)
            => _fileRepresentation.GetFileRepresentationInfo(representationItem);

        Item IFileRepresentation.GetFileRepresentationRequest(FileRepresentationRequestOptions options)
            => _fileRepresentation.GetFileRepresentationRequest(options);

        void IFileRepresentation.ValidateRepresentation(FileRepresentationInfo representationInfo)
            => _fileRepresentation.ValidateRepresentation(representationInfo);

        void IFileRepresentationXProperties.FilterXProperties(
            Item representationItem,
            FileRepresentationTypeInfo representationType)
            => _fileRepresentationXProperties.FilterXProperties(representationItem, representationType);

        CharacteristicInfo IFileRepresentationXProperties.GetCharacteristicInfo(string characteristicId)
            => _fileRepresentationXProperties.GetCharacteristicInfo(characteristicId);

        CharacteristicInfo IFileRepresentationXProperties.GetCharacteristicInfo(Item characteristicItem)
            => _fileRepresentationXProperties.GetCharacteristicInfo(characteristicItem);

        void IFileRepresentationXProperties.DefineXProperty(CharacteristicInfo characteristicInfo)
            => _fileRepresentationXProperties.DefineXProperty(characteristicInfo);

        void IFileRepresentationXProperties.UndefineXProperty(CharacteristicInfo characteristicInfo)
            => _fileRepresentationXProperties.UndefineXProperty(characteristicInfo);

        bool IFileRepresentationPermissions.IsUserMemberOfAnyFileRepresentationIdentity()
            => _fileRepresentationPermissions.IsUserMemberOfAnyFileRepresentationIdentity();

        void IFileRepresentationPermissions.CheckCanAddPermission(Item representation)
            => _fileRepresentationPermissions.CheckCanAddPermission(representation);
    }
}
