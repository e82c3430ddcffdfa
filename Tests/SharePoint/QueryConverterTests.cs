using System.Xml;
using Aras.Tools;
using Xunit;

namespace Aras.Tests.SharePoint;

public class QueryConverterTests
{
    private const string LibraryDefinition =
        "<Item type='SPDocumentLibraryDefinition'><Relationships>" +
        "<Item type='SPField'><property_name>name</property_name><sp_field_name>Title</sp_field_name><sp_field_type>Text</sp_field_type></Item>" +
        "<Item type='SPField'><property_name>modified_on</property_name><sp_field_name>Modified</sp_field_name><sp_field_type>DateTime</sp_field_type></Item>" +
        "</Relationships></Item>";

    private static XmlElement Element(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc.DocumentElement!;
    }

    [Fact]
    public void AmlQueryBecomesCamlWhereWithImplicitAndAndNegatedCondition()
    {
        var converter = new QueryConverter(Element(LibraryDefinition));

        var caml = converter.FromAmlToCaml(Element(
            "<Item><name condition='like'>Spec%</name><not><modified_on condition='ge'>2020-01-01</modified_on></not></Item>"));

        Assert.Equal(
            "<Where><And><BeginsWith><FieldRef Name=\"Title\" /><Value Type=\"Text\">Spec</Value></BeginsWith>" +
            "<Lt><FieldRef Name=\"Modified\" /><Value Type=\"DateTime\">2020-01-01T00:00:00Z</Value></Lt></And></Where>",
            caml.OuterXml);
    }
}
