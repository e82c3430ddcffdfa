/*
 * Checks the translation of AML query conditions into CAML for a SharePoint document library,
 * whose definition maps each property to a field name and type. Two tests inspect the CAML
 * directly. The theory sends each condition through the connector to a document library and
 * compares the file names returned.
 */
using System.Collections;
using System.Net;
using System.Xml;
using Aras.Tools;
using Xunit;

namespace Aras.Tests.SharePoint;

public class QueryConverterTests
{
    /// <summary>
    /// Maps name to the Text field Title and modified_on to the DateTime field Modified.
    /// </summary>
    private const string LibraryDefinition =
        "<Item type='SPDocumentLibraryDefinition'><Relationships>" +
        "<Item type='SPField'><property_name>name</property_name><sp_field_name>Title</sp_field_name><sp_field_type>Text</sp_field_type></Item>" +
        "<Item type='SPField'><property_name>modified_on</property_name><sp_field_name>Modified</sp_field_name><sp_field_type>DateTime</sp_field_type></Item>" +
        "</Relationships></Item>";

    /// <summary>
    /// Each call parses into a new document, so the definition and the query never share one.
    /// </summary>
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

        // The two sibling conditions are joined by an And; a like with a trailing percent becomes
        // BeginsWith on the text before it, and the negated ge becomes Lt rather than a Not
        // wrapper.
        var caml = converter.FromAmlToCaml(Element(
            "<Item><name condition='like'>Spec%</name><not><modified_on condition='ge'>2020-01-01</modified_on></not></Item>"));

        // The DateTime value gains a midnight time and a Z suffix.
        Assert.Equal(
            "<Where><And><BeginsWith><FieldRef Name=\"Title\" /><Value Type=\"Text\">Spec</Value></BeginsWith>" +
            "<Lt><FieldRef Name=\"Modified\" /><Value Type=\"DateTime\">2020-01-01T00:00:00Z</Value></Lt></And></Where>",
            caml.OuterXml);
    }

    [Fact]
    public void AConditionThatCamlCannotExpressIsRefused()
    {
        var converter = new QueryConverter(Element(LibraryDefinition));

        // contains has no CAML form here, so the converter throws FormatException instead of
        // producing a partial query.
        Assert.Throws<FormatException>(() => converter.FromAmlToCaml(Element("<Item><name condition='contains'>Spec</name></Item>")));
    }

    // Documents of the stand-in's Specs library (stubs/SharePoint/SharePointServer.xml): 1 bracket-spec.txt
    // (2024-01-15), 2 bolt-spec.txt (2024-03-01), 3 housing-drawing.txt (2024-06-30, no author).
    [Theory]
    [InlineData("<file_name condition='ne'>bolt-spec.txt</file_name>", "bracket-spec.txt,housing-drawing.txt")]
    [InlineData("<created_on condition='ge'>2024-03-01</created_on>", "bolt-spec.txt,housing-drawing.txt")]
    [InlineData("<created_on condition='gt'>2024-03-01</created_on>", "housing-drawing.txt")]
    [InlineData("<sp_id condition='le'>2</sp_id>", "bracket-spec.txt,bolt-spec.txt")]
    [InlineData("<sp_id condition='lt'>2</sp_id>", "bracket-spec.txt")]
    [InlineData("<file_name condition='like'>%drawing%</file_name>", "housing-drawing.txt")]
    [InlineData("<file_name condition='like'>b%</file_name>", "bracket-spec.txt,bolt-spec.txt")]
    [InlineData("<author condition='is null'></author>", "housing-drawing.txt")]
    [InlineData("<author condition='is not null'></author>", "bracket-spec.txt,bolt-spec.txt")]
    [InlineData("<not><created_on condition='between'>2024-02-01 and 2024-04-01</created_on></not>", "bracket-spec.txt,housing-drawing.txt")]
    [InlineData("<not><sp_id condition='not in'>1,2</sp_id></not>", "bracket-spec.txt,bolt-spec.txt")]
    [InlineData("<not><author condition='is'>null</author></not>", "bracket-spec.txt,bolt-spec.txt")]
    public void AQueryWithEachOperatorFindsTheStandInsMatchingDocuments(string condition, string expected)
    {
        // Maps four properties to library fields of types File, DateTime, Counter and Text; the
        // author field's name is kept as written.
        var converter = new QueryConverter(Element(
            "<Item type='SPDocumentLibraryDefinition'><Relationships>" +
            "<Item type='SPField'><property_name>file_name</property_name><sp_field_name>FileLeafRef</sp_field_name><sp_field_type>File</sp_field_type></Item>" +
            "<Item type='SPField'><property_name>created_on</property_name><sp_field_name>Created</sp_field_name><sp_field_type>DateTime</sp_field_type></Item>" +
            "<Item type='SPField'><property_name>sp_id</property_name><sp_field_name>ID</sp_field_name><sp_field_type>Counter</sp_field_type></Item>" +
            "<Item type='SPField'><property_name>author</property_name><sp_field_name>Created_x0020_By</sp_field_name><sp_field_type>Text</sp_field_type></Item>" +
            "</Relationships></Item>"));
        const string siteUrl = "http://127.0.0.1:5091/sites/eng";
        // The library is fetched from the site by its id.
        var library = new SPConnector(siteUrl, new NetworkCredential("spuser", "sp-password", "CORP"))
            .GetSite(siteUrl).GetDocumentLibrary("{6F1D2C3A-4B5E-4F60-8A71-92B3C4D5E6F7}");

        // Only the CAML query varies between cases; found receives the matching documents in the
        // order the library returns them.
        library.GetDocuments(converter.FromAmlToCaml(Element("<Item>" + condition + "</Item>")), null, -1, null, out ArrayList found);

        // File names are joined by commas, so order matters: ge keeps the document created on the
        // bound day while gt drops it, le 2 keeps ID 2 while lt drops it, and a negated not in or
        // is null acts as its positive form.
        Assert.Equal(expected, string.Join(",", found.Cast<SPDocument>().Select(d => d.GetPropertyValue("FileLeafRef"))));
    }
}
