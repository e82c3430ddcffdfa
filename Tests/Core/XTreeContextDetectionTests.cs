/*
 * Checks that context detection accepts an edit of a class-property link when the request already
 * holds before-update info for several trees, and the link's xtree_id names the first of them. A
 * stub relationship-type cache answers only name lookups.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.ExtendedClassification.DataMigration;
using Xunit;

namespace Aras.Tests.Core;

public class XTreeContextDetectionTests
{
    [Fact]
    public void AClassPropertyOfTheFirstOfTwoTreesUpdatedInOneRequestMayBeEdited()
    {
        var requestState = new RequestState();
        // Two trees are updated in this request; the edited link names the first one.
        requestState.Add("XTreeBeforeUpdateInfo", new Dictionary<string, XTreeMigrationModel> { ["T1"] = null!, ["T2"] = null! });
        var inDom = new XmlDocument();
        inDom.LoadXml("<Item type='xClass_xPropertyDefinition' action='edit' id='L1' xtree_id='T1' />");
        // The stub cache is the only collaborator given. The other two constructor arguments are
        // null, so the call path under test must not reach them.
        var detection = new XTreeContextDetection(new RelationshipTypes(), requestState, null, null);

        // Record.Exception catches whatever Main throws, so the test fails by asserting null
        // instead of by an unhandled exception.
        var exception = Record.Exception(() => detection.Main(inDom, new XmlDocument(), null));

        Assert.Null(exception);
    }

    /// <summary>
    /// Only GetRelTypeInfo is implemented, returning info named by the criteria value. The other
    /// members throw NotSupportedException, so any other call makes the test fail.
    /// </summary>
    private sealed class RelationshipTypes : ICacheRelationshipType
    {
        public List<RelationshipTypeInfo> GetRelTypesList(string sourceId, bool includeForAlls) => throw new NotSupportedException();
        public RelationshipTypeInfo GetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue) => new(name: criteriaValue);
        public RelationshipTypeInfo TryGetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue) => throw new NotSupportedException();
        public List<RelationshipTypeInfo> GetUsedasRelTypesList(string relatedId) => throw new NotSupportedException();
    }
}
