/*
 * Creates and fills XmlDocument instances from strings, streams and markup fragments, each with
 * its XmlResolver cleared and every reader set to DtdProcessing.Prohibit, so a document type
 * declaration makes loading throw. The CreateXmlDocument overloads start from an empty document
 * and then load into it. SetInnerXml parses the fragment into a separate document and imports its
 * children. The define makes the conditional SuppressMessage attributes compile in.
 */
#define CODE_ANALYSIS

using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.IO;

namespace Aras.Net
{
  internal static class XmlHelper
  {
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static XmlDocument CreateXmlDocument()
    {
      return new XmlDocument()
      {
        XmlResolver = null
      };
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static XmlDocument CreateXmlDocument(string xml)
    {
      XmlDocument xmlDoc = XmlHelper.CreateXmlDocument();
      XmlHelper.LoadXml(xmlDoc, xml);
      return xmlDoc;
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static XmlDocument CreateXmlDocument(Stream xmlStream)
    {
      XmlDocument xmlDoc = XmlHelper.CreateXmlDocument();
      using (XmlTextReader xmlTextReader = new XmlTextReader(xmlStream)
      {
        DtdProcessing = DtdProcessing.Prohibit
      })
        xmlDoc.Load(xmlTextReader);
      return xmlDoc;
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static void LoadXml(XmlDocument xmlDocument, string xmlValue)
    {
      // The caller's document may have a resolver set, so it is cleared here before loading.
      xmlDocument.XmlResolver = null;
      StringReader stringReader = null;
      try
      {
        stringReader = new StringReader(xmlValue);
        using (XmlTextReader reader = new XmlTextReader(stringReader)
        {
          DtdProcessing = DtdProcessing.Prohibit
        })
        {
          // The XmlTextReader now owns the StringReader and closes it when disposed, so clearing
          // the local stops the finally block disposing it twice. If the reader constructor
          // throws, the finally block still disposes it.
          stringReader = null;
          xmlDocument.Load(reader);
        }
      }
      finally
      {
        stringReader?.Dispose();
      }
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static void LoadXml(XmlDocument xmlDocument, Stream xmlStreamValue)
    {
      using (XmlTextReader reader = new XmlTextReader(xmlStreamValue)
      {
        DtdProcessing = DtdProcessing.Prohibit
      })
        xmlDocument.Load(reader);
    }

    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal static void SetInnerXml(XmlNode xmlNode, string xmlValue)
    {
      XmlDocument xmlDocument = new XmlDocument();
      xmlDocument.XmlResolver = null;
      // Copying the target's whitespace setting means whitespace-only text in the fragment is kept
      // or dropped exactly as the target document would.
      xmlDocument.PreserveWhitespace = xmlNode.OwnerDocument.PreserveWhitespace;
      StringReader stringReader = null;
      try
      {
        // The wrapper root lets the fragment have several top-level nodes or bare text, for
        // example "<a/><b/>" parses into one element with two children.
        stringReader = new StringReader("<outer>" + xmlValue + "</outer>");
        using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader)
        {
          DtdProcessing = DtdProcessing.Prohibit
        })
        {
          stringReader = null;
          xmlDocument.Load(xmlTextReader);
        }
      }
      finally
      {
        stringReader?.Dispose();
      }
      // The fragment is parsed fully before the node is cleared, so malformed XML throws and
      // leaves the node untouched. Only child nodes are removed; attributes are kept.
      while (xmlNode.HasChildNodes)
        xmlNode.RemoveChild(xmlNode.FirstChild);
      // Nodes from another document cannot be appended directly, so each is deep-copied into the
      // target's owner document first.
      foreach (XmlNode childNode in xmlDocument.DocumentElement.ChildNodes)
        xmlNode.AppendChild(xmlNode.OwnerDocument.ImportNode(childNode, true));
    }
  }
}
