/*
 * Runs CuiDependenciesSynchronization as an internal method on an added
 * CommandBarSectionDependency and captures the AML it would apply. The stub cache answers every
 * lookup by criteria with the same CUI dependency type, and the id module gives "M1" for every
 * request. The test checks that the Morphae item built from the request carries the related_id
 * text exactly as the request held it.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Xunit;

namespace Aras.Tests.Core;

public class CuiDependenciesSynchronizationTests
{
    [Fact]
    public void AnAddedDependencyGetsAMorphaeWithItsRelatedIdAsGiven()
    {
        var cuiDependency = new ItemTypeInfo(id: "CUI", name: "CuiDependency", instanceData: "CUIDEPENDENCY", morphaeSourceIds: Array.Empty<string>(), morphaeRelatedIds: Array.Empty<string>());
        var applied = new AppliedAml();
        var inDom = new XmlDocument();
        // LoadXml turns the entity into "R&D", so the assertion fails if the text is escaped again
        // or altered on its way into the Morphae item.
        inDom.LoadXml("<Item type='CommandBarSectionDependency' action='add'><related_id>R&amp;D</related_id></Item>");

        IInternalMethod method = new CuiDependenciesSynchronization(applied, new ItemTypes(cuiDependency), null!, new Guids());
        method.Main(inDom, new XmlDocument(), null!);

        Assert.Equal("R&D", applied.Aml?.SelectSingleNode("//Item[@type='Morphae']/related_id")?.InnerText);
    }

    private sealed class AppliedAml : IApplyAml
    {
        public XmlDocument? Aml { get; private set; }
        /// <summary>
        /// Keeps the AML it is given instead of applying it, so the test can query it afterwards.
        /// </summary>
        public void Apply(XmlDocument amlDom, XmlDocument passedResponseDom) => Aml = amlDom;
    }

    private sealed class ItemTypes(ItemTypeInfo itemType) : ICacheItemType
    {
        /// <summary>
        /// Every lookup by criteria answers with the one given type, and the other members throw,
        /// so any use of them fails the test.
        /// </summary>
        public ItemTypeInfo GetItemType(CriteriaType criteriaType, string criteria) => itemType;
        public ItemTypeInfo GetItemType(XmlElement item) => throw new NotSupportedException();
        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria) => throw new NotSupportedException();
        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria, bool doCacheNullValue) => throw new NotSupportedException();
        public string GetItemTypeId(string name) => throw new NotSupportedException();
    }

    private sealed class Guids : IGuidModule
    {
        public string NewId() => "M1";
        public string GenerateNewGuidEx(long quantity) => NewId();
        public string CalculateDeterministicId(IEnumerable<string> parts, string salt = "") => NewId();
    }
}
