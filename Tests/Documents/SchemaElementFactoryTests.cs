/*
 * Builds document elements from an XML schema through a factory bound to a schema item, then
 * checks the export, text styling and table parsing. A fake connection serves the schema as the
 * content of a tp_XmlSchema item. Each test creates its own factory over a fresh Innovator.
 */
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.TDF.Base;
using Xunit;

namespace Aras.Tests.Documents;

public class SchemaElementFactoryTests
{
    /// <summary>
    /// The target namespace is urn:doc, and its elements extend the urn:tdf-base types text,
    /// string, list, listitemType, table, tr and td. A section holds any mix of para, list and
    /// table. A para holds emph runs, a list holds li, a table holds rows of cells, and li and cell
    /// both hold para.
    /// </summary>
    private const string Schema = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:aras='urn:tdf-base' xmlns='urn:doc' targetNamespace='urn:doc' elementFormDefault='qualified'>
  <xs:import namespace='urn:tdf-base' />
  <xs:element name='section'><xs:complexType><xs:choice minOccurs='0' maxOccurs='unbounded'><xs:element ref='para' /><xs:element ref='list' /><xs:element ref='table' /></xs:choice></xs:complexType></xs:element>
  <xs:element name='para'><xs:complexType><xs:complexContent><xs:extension base='aras:text'><xs:sequence><xs:element ref='emph' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='emph'><xs:complexType mixed='true'><xs:complexContent><xs:extension base='aras:string' /></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='list'><xs:complexType><xs:complexContent><xs:extension base='aras:list'><xs:sequence><xs:element ref='li' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='li'><xs:complexType><xs:complexContent><xs:extension base='aras:listitemType'><xs:sequence><xs:element ref='para' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='table'><xs:complexType><xs:complexContent><xs:extension base='aras:table'><xs:sequence><xs:element ref='row' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='row'><xs:complexType><xs:complexContent><xs:extension base='aras:tr'><xs:sequence><xs:element ref='cell' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
  <xs:element name='cell'><xs:complexType><xs:complexContent><xs:extension base='aras:td'><xs:sequence><xs:element ref='para' minOccurs='0' maxOccurs='unbounded' /></xs:sequence></xs:extension></xs:complexContent></xs:complexType></xs:element>
</xs:schema>";

    /// <summary>
    /// Answers as the server does for the document schema item (its content is the schema).
    /// </summary>
    private sealed class SchemaServerConnection : ServerConnectionBase
    {
        /// <summary>
        /// Answers a request that names a tp_XmlSchema item with the schema item S1. Any other
        /// request gets a fault with faultcode 0 and "No items found.". Both answers are wrapped in
        /// the same SOAP envelope.
        /// </summary>
        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            // SecurityElement.Escape turns the schema's markup characters into entities, so the
            // schema arrives as the text of the content element rather than as child nodes.
            string body = inDom.SelectSingleNode("//Item[@type='tp_XmlSchema']") != null
                ? $"<Result><Item type='tp_XmlSchema' id='S1'><content>{SecurityElement.Escape(Schema)}</content></Item></Result>"
                : "<SOAP-ENV:Fault><faultcode>0</faultcode><faultstring>No items found.</faultstring></SOAP-ENV:Fault>";
            outDom.LoadXml($"<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{body}</SOAP-ENV:Body></SOAP-ENV:Envelope>");
        }

        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        public override string GetValidateUserXmlResult() => "<Result />";
    }

    [Fact]
    public void AFactoryOnASchemaBuildsASectionWithAParagraphAListAndATableAndExportsIt()
    {
        // The factory is given the schema item id S1, which the fake connection answers with the
        // schema above.
        var factory = new SchemaElementFactory(new Innovator(new SchemaServerConnection()), "S1");

        // NewElement returns the general base type, so the cast is needed to reach AddChild.
        var section = (DocumentSchemaElement)factory.NewElement("section");
        section.AddChild(factory.NewText("para", "Check the pump."));
        // The second argument of NewList is the item count: 2 here, checked as two li below.
        section.AddChild(factory.NewList("list", 2));
        // NewTable takes rows then columns, so 2 and 3 give 2 rows of 3 cells, 6 cells in total.
        section.AddChild(factory.NewTable("table", 2, 3));
        var exported = new XmlDocument();
        exported.LoadXml(factory.ExportElementToXml(section));

        var namespaces = new XmlNamespaceManager(exported.NameTable);
        namespaces.AddNamespace("aras", "urn:tdf-base");
        namespaces.AddNamespace("d", "urn:doc");
        // The export wraps the section in aras:document/aras:content, so the path starts there and
        // uses both prefixes registered above.
        XmlNode exportedSection = exported.SelectSingleNode("/aras:document/aras:content/d:section", namespaces)!;
        // The paragraph text is not direct text of para. It lands in an emph child, which is where
        // the factory places it.
        Assert.Equal("Check the pump.", exportedSection.SelectSingleNode("d:para/d:emph", namespaces)?.InnerText);
        Assert.Equal(2, exportedSection.SelectNodes("d:list/d:li", namespaces)!.Count);
        Assert.Equal(2, exportedSection.SelectNodes("d:table/d:row", namespaces)!.Count);
        // 2 rows × 3 cells = 6, so each row got the full column count.
        Assert.Equal(6, exportedSection.SelectNodes("d:table/d:row/d:cell", namespaces)!.Count);
    }

    [Fact]
    public void StylingTheStartOfAParagraphSplitsItsTextAtTheRangeEndAndLeavesTheRestUnstyled()
    {
        var factory = new SchemaElementFactory(new Innovator(new SchemaServerConnection()), "S1");
        var para = (TextDocumentElement)factory.NewText("para", "abcdef");

        // Styling characters 0 to 2 covers both ends of the range, so three characters, "abc", are
        // bolded. The single string is split there into a styled run and an unstyled run "def".
        para.Strings[0].SetStyle("bold", 0, 2);

        Assert.Equal(new[] { "abc", "def" }, para.Strings.Select(s => s.Text));
        // The unstyled run keeps no bold value, so it reads back as an empty string, not "false".
        Assert.Equal(new[] { "true", "" }, para.Strings.Select(s => s.GetAttribute("bold")));
    }

    [Fact]
    public void ATableReadWithoutAMergeMatrixTakesItsColumnCountFromItsRows()
    {
        var factory = new SchemaElementFactory(new Innovator(new SchemaServerConnection()), "S1");
        var read = (TableDocumentElement)factory.ParseElement(
            "<table xmlns='urn:doc'><row><cell/><cell/><cell/></row><row><cell/><cell/><cell/></row></table>");

        // With no merge matrix in the XML, CellCount comes from the rows' cells: 3 per row here.
        Assert.Equal(3, read.CellCount);
        Assert.All(read.Rows, row => Assert.True(row.IsValid()));
    }
}
