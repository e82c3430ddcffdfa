/*
 * Checks that the permission factory chooses a permission class for each item type from that
 * type's traits: a file type, a polymorphic container, a relationship with a non-empty morphae
 * source list, a relationship that uses source access, and a second polymorphic type. The factory
 * gets a small in-memory item-type cache and fixed query answers, and most of its other arguments
 * are null, so GetAllPermissions and GetPermissionById must not need them here. The ids returned
 * by the secured-functions query decide which types are looked up. The assertions expect the
 * permissions in that same order.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Inherited;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.RoleBased;
using Xunit;

namespace Aras.Tests.AccessControl;

public class ItemTypePermissionFactoryTests
{
    /// <summary>
    /// Shared empty list for the morphae arguments. Every item type except X uses it for both its
    /// source and related ids.
    /// </summary>
    private static readonly string[] None = Array.Empty<string>();

    [Fact]
    public void EachItemTypeGetsThePermissionClassThatServesIt()
    {
        // C and P are both polymorphic, yet the test expects a different class for each. The
        // choice therefore depends on more than the implementation type.
        var itemTypes = new[]
        {
            new ItemTypeInfo(id: "F", name: "File", instanceData: "FILE", morphaeSourceIds: None, morphaeRelatedIds: None),
            new ItemTypeInfo(ImplementationType.Polymorphic, id: "C", name: "FileContainerItems", instanceData: "FILECONTAINERITEMS", morphaeSourceIds: None, morphaeRelatedIds: None),
            new ItemTypeInfo(id: "X", name: "Part_xClass", instanceData: "PART_XCLASS", isRelationship: true, morphaeSourceIds: new[] { "930aca5ce9ac49708f730eedfe9ab885" }, morphaeRelatedIds: None),
            new ItemTypeInfo(id: "R", name: "Part BOM", instanceData: "PART_BOM", isRelationship: true, useSrcAccess: true, morphaeSourceIds: None, morphaeRelatedIds: None),
            new ItemTypeInfo(ImplementationType.Polymorphic, id: "P", name: "Deliverable", instanceData: "DELIVERABLE", morphaeSourceIds: None, morphaeRelatedIds: None),
        };
        // Arguments are positional in constructor order. The secured-functions answer lists all
        // five ids, the derived-relationship answer is null and the policy answer is an empty
        // array.
        var factory = new ItemTypePermissionFactory(new DBInternal(null, null, null), new ItemTypes(itemTypes), null, null, null, null, null, null,
            new Connection(), null, null, null, null, new Answer<FindItemTypeIdsForSecuredFunctionsContext, IReadOnlyCollection<string>>(new[] { "F", "C", "X", "R", "P" }),
            new Answer<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>>(null),
            new Answer<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>>(Array.Empty<MacPolicy>()));

        // Assert.Collection checks both the count and the order, so exactly five permissions must
        // come back, ordered as the secured-functions ids.
        Assert.Collection(factory.GetAllPermissions(),
            p => Assert.IsType<FileItemTypePermission>(p),
            p => Assert.IsType<PolymorphicItemTypePermission>(p),
            p => Assert.IsType<XClassifiableItemXClassItemTypePermission>(p),
            p => Assert.IsType<RelationshipItemTypePermission>(p),
            p => Assert.IsType<ItemTypeInfoItemTypePermission>(p));
        // Looking up by id returns the permission that carries the item type's name, here for the
        // relationship type R.
        Assert.Equal("Part BOM", factory.GetPermissionById("R").Name);
    }

    private sealed class ItemTypes(ItemTypeInfo[] itemTypes) : ICacheItemType
    {
        /// <summary>
        /// Matches the criteria against Id and ignores the criteria type. Single throws on an
        /// unknown id, so the factory must only ask for the five ids listed.
        /// </summary>
        public ItemTypeInfo GetItemType(CriteriaType criteriaType, string criteria) => itemTypes.Single(it => it.Id == criteria);
        /// <summary>
        /// The remaining lookups throw NotSupportedException, so any use of them fails the test.
        /// </summary>
        public ItemTypeInfo GetItemType(XmlElement item) => throw new NotSupportedException();
        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria) => throw new NotSupportedException();
        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria, bool doCacheNullValue) => throw new NotSupportedException();
        public string GetItemTypeId(string name) => throw new NotSupportedException();
    }

    private sealed class Answer<TContext, TResult>(TResult result) : IQuery<TContext, TResult>
    {
        /// <summary>
        /// Returns the same fixed result whatever the context.
        /// </summary>
        public TResult Ask(TContext context) => result;
    }

    /// <summary>
    /// Every member throws, so any call through this connection fails the test.
    /// </summary>
    private sealed class Connection : IServerConnection
    {
        public void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom) => throw new NotSupportedException();
        public string getUserID() => throw new NotSupportedException();
        public string GetValidateUserXmlResult() => throw new NotSupportedException();
        public string getFileUrl(string fileId, UrlType type) => throw new NotSupportedException();
    }
}
