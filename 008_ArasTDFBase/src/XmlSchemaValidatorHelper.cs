/*
 * Answers schema questions from two schemas compiled into one set. One is the default content
 * schema, bound to the empty prefix; the other is the aras schema, bound to the aras prefix.
 * Prefixed node names are resolved to qualified names through the namespace manager and used to
 * find global schema elements. Those elements are then classified into cached SchemaNodeDataTypes
 * flags, their attributes are listed, and the code finds which elements may be inserted as first
 * child, appended after a child, or placed as a group at a position. Every position query builds a
 * new XmlSchemaValidator rooted at the context element's declaration and hands it to the validator
 * extension methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Aras.TDF.Base
{
  public class XmlSchemaValidatorHelper
  {
    #region Fields

    private readonly XmlSchemaSet _schemaSet;
    private readonly XmlSchema _defaultSchema;

    /// <summary>
    /// Classification cache keyed by qualified name, filled lazily by GetXmlSchemaTypeByNodeName.
    /// Names with no global element are cached as None as well.
    /// </summary>
    private readonly Dictionary<XmlQualifiedName, SchemaNodeDataTypes> _schemaTypesHash =
      new Dictionary<XmlQualifiedName, SchemaNodeDataTypes>();

    /// <summary>
    /// The public setter lets the mapping be replaced; later name resolution uses the new manager,
    /// while already cached classifications remain.
    /// </summary>
    public XmlNamespaceManager XmlNamespaceManager { get; set; }

    #endregion

    #region Initialization

    /// <summary>
    /// Both schemas go into one compiled set so references between them resolve, and Compile throws
    /// if they do not compile together. Mapping the default schema's namespace to the empty prefix
    /// makes unprefixed names resolve into it.
    /// </summary>
    internal XmlSchemaValidatorHelper(XmlSchema defaultSchema, XmlSchema arasSchema)
    {
      _defaultSchema = defaultSchema;

      XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
      xmlSchemaSet.Add(arasSchema);
      xmlSchemaSet.Add(_defaultSchema);
      xmlSchemaSet.Compile();
      _schemaSet = xmlSchemaSet;
      XmlNamespaceManager = new XmlNamespaceManager(new NameTable());
      XmlNamespaceManager.AddNamespace("aras", arasSchema.TargetNamespace);
      XmlNamespaceManager.AddNamespace(string.Empty, _defaultSchema.TargetNamespace);
    }
    #endregion

    #region Methods

    /// <summary>
    /// Builds the name an element would carry in the document, e.g. aras:block for the aras
    /// namespace or a bare name for the default namespace. A namespace with no prefix also gives a
    /// bare name, and null input gives the empty string.
    /// </summary>
    internal string GetXmlSchemaElementName(XmlSchemaElement schemaElement)
    {
      if (schemaElement != null)
      {
        string prefix = XmlNamespaceManager.LookupPrefix(schemaElement.QualifiedName.Namespace);
        return (!String.IsNullOrEmpty(prefix) ? prefix + ":" : String.Empty) + schemaElement.QualifiedName.Name;
      }

      return String.Empty;
    }

    /// <summary>
    /// True when all valueNodes, in order, can sit before contextNode.ChildNodes[position] and
    /// every later element sibling still validates.
    /// </summary>
    internal bool TryCandidatesAt(XmlNode contextNode, XmlNodeList valueNodes, int position)
    {
      var xmlQualifiedName = GetXmlQualifiedNameByNodeName(contextNode.Name);
      var valuesCandidates = new List<XmlQualifiedName>();
      for (int i = 0; i < valueNodes.Count; i++) {
        valuesCandidates.Add(GetXmlQualifiedNameByNodeName(valueNodes[i].Name));
      }
      var validator = InitializeNewValidator(xmlQualifiedName);
      return validator.TryCandidatesAt(this, contextNode, position, valuesCandidates);
    }

    /// <summary>
    /// Abstract elements, and elements whose complex type is abstract, cannot appear in a document,
    /// so candidate lists drop them.
    /// </summary>
    private static bool CheckForAbstract(XmlSchemaElement candidate)
    {
      bool isAbstractType = (candidate.ElementSchemaType as XmlSchemaComplexType)?.IsAbstract ?? false;
      bool isAbstractElement = candidate.IsAbstract;
      return isAbstractType || isAbstractElement;
    }

    /// <summary>
    /// Lists concrete elements that may become the first child. Each expected particle is rechecked
    /// with TryCandidateAt at index 0, which also requires every existing child to remain valid
    /// after it.
    /// </summary>
    internal List<XmlSchemaElement> GetInsertElements(XmlNode contextNode)
    {
      var elements = new List<XmlSchemaElement>();
      var xmlQualifiedName = GetXmlQualifiedNameByNodeName(contextNode.Name);
      XmlSchemaParticle[] insertCandidates = InitializeNewValidator(xmlQualifiedName)
        .GetInsertCandidates(this, contextNode);
      // A lone wildcard is replaced by every global element of the default schema, and these then
      // pass through the same checks.
      if (insertCandidates.Length == 1 && insertCandidates[0] is XmlSchemaAny)
      {
        insertCandidates = GetAnyCandidates((XmlSchemaAny)insertCandidates[0]);
      }

      // OfType keeps only element particles, so any other particle left in the array is dropped.
      foreach (XmlSchemaElement candidate in insertCandidates.OfType<XmlSchemaElement>())
      {
        if (!CheckForAbstract(candidate) &&
            InitializeNewValidator(xmlQualifiedName).TryCandidateAt(this, contextNode, 0, candidate.QualifiedName))
        {
          elements.Add(candidate);
        }
      }

      return elements;
    }

    /// <summary>
    /// Candidates are what may follow the child at childIndexInContextNode, each then tried at
    /// childIndexInContextNode + 1. With index 0, the code asks what may follow the first element
    /// child, then tries each candidate before ChildNodes[1] with the later children validated
    /// after it.
    /// </summary>
    internal List<XmlSchemaElement> GetAppendElements(XmlNode contextNode, int childIndexInContextNode)
    {
      var elements = new List<XmlSchemaElement>();
      var xmlQualifiedName = GetXmlQualifiedNameByNodeName(contextNode.Name);
      XmlSchemaParticle[] appendCandidates = InitializeNewValidator(xmlQualifiedName)
        .GetAppendCandidates(this, contextNode, childIndexInContextNode);
      if (appendCandidates.Length == 1 && appendCandidates[0] is XmlSchemaAny)
      {
        appendCandidates = GetAnyCandidates((XmlSchemaAny)appendCandidates[0]);
      }

      foreach (XmlSchemaElement candidate in appendCandidates.OfType<XmlSchemaElement>())
      {
        if (!CheckForAbstract(candidate) &&
            InitializeNewValidator(xmlQualifiedName).TryCandidateAt(this, contextNode, childIndexInContextNode + 1,
              candidate.QualifiedName))
        {
          elements.Add(candidate);
        }
      }

      return elements;
    }

    /// <summary>
    /// Only global elements of the default schema are offered, so aras-schema elements never come
    /// from a wildcard.
    /// </summary>
    internal XmlSchemaParticle[] GetAnyCandidates(XmlSchemaAny xmlSchemaAny)
    {
      var result = new List<XmlSchemaParticle>();
      foreach (XmlSchemaObject member in _defaultSchema.Elements.Values)
      {
        if (member is XmlSchemaElement)
        {
          result.Add((XmlSchemaParticle)member);
        }
      }

      return result.ToArray();
    }

    /// <summary>
    /// A new validator per probe is needed because each probe advances its state. Given a name, the
    /// validator is initialized for partial validation against that global element. Given null, it
    /// expects any top-level element. Flags of None turn off warnings and identity-constraint
    /// processing.
    /// </summary>
    private XmlSchemaValidator InitializeNewValidator(XmlQualifiedName nodeName)
    {
      var xmlSchemaValidator = new XmlSchemaValidator(new NameTable(), _schemaSet, new XmlNamespaceManager(new NameTable()),
        XmlSchemaValidationFlags.None);
      if(nodeName != null)
      {
        var xmlSchemaElement = this.GetXmlSchemaElementByName(nodeName);
        xmlSchemaValidator.Initialize(xmlSchemaElement);
      }
      else
      {
        xmlSchemaValidator.Initialize();
      }
      return xmlSchemaValidator;
    }

    /// <summary>
    /// Returns null when the name is not a global element in either schema.
    /// </summary>
    public XmlSchemaElement GetXmlSchemaElementByName(XmlQualifiedName nodeName)
    {
      return (XmlSchemaElement)_schemaSet.GlobalElements[nodeName];
    }

    /// <summary>
    /// HasFlag is true only when all bits of schemaType are set, so a combined value needs every
    /// flag. None matches every concrete global element, since HasFlag(0) is always true.
    /// </summary>
    public IList<XmlSchemaElement> GetSchemaElementsByType(SchemaNodeDataTypes schemaType)
    {
      var elements = new List<XmlSchemaElement>();
      foreach (XmlSchemaElement member in _schemaSet.GlobalElements.Values)
      {
        if (!CheckForAbstract(member))
        {
          var elementType = GetXmlSchemaTypeByNodeName(member.QualifiedName);
          if (elementType.HasFlag(schemaType))
          {
            elements.Add(member);
          }
        }
      }

      return elements;
    }

    public XmlSchemaElement GetXmlSchemaElementByName(string nodeNameWithPrefix)
    {
      var nodeName = GetXmlQualifiedNameByNodeName(nodeNameWithPrefix);
      return this.GetXmlSchemaElementByName(nodeName);
    }

    /// <summary>
    /// True when the prefixed name resolves to a global element of the compiled set.
    /// </summary>
    public bool IsSchemaContains(string nodeNameWithPrefix)
    {
      var nodeName = GetXmlQualifiedNameByNodeName(nodeNameWithPrefix);
      return this.GetXmlSchemaElementByName(nodeName) != null;
    }

    /// <summary>
    /// Splits on ':'. A two-part name gives the prefix and local name, so aras:block becomes block
    /// in the aras namespace. Any other split uses the first part with the empty prefix, so a name
    /// with two colons keeps only the text before the first colon. Null or empty input returns
    /// null.
    /// </summary>
    public XmlQualifiedName GetXmlQualifiedNameByNodeName(string nodeNameWithPrefix)
    {
      if (!string.IsNullOrEmpty(nodeNameWithPrefix))
      {
        var parts = nodeNameWithPrefix.Split(':');
        var nodePrefix = string.Empty;
        string nodeName;
        if (parts.Length == 2)
        {
          nodePrefix = parts[0];
          nodeName = parts[1];
        }
        else
        {
          nodeName = parts[0];
        }

        var nodeNamespace = XmlNamespaceManager.LookupNamespace(nodePrefix);
        var nodeSchemaName = new XmlQualifiedName(nodeName, nodeNamespace);
        return nodeSchemaName;
      }

      return null;
    }

    /// <summary>
    /// An empty or null name resolves to null, which makes the other overload throw
    /// ArgumentNullException.
    /// </summary>
    public SchemaNodeDataTypes GetXmlSchemaTypeByNodeName(string nodeNameWithPrefix)
    {
      var nodeName = GetXmlQualifiedNameByNodeName(nodeNameWithPrefix);
      return this.GetXmlSchemaTypeByNodeName(nodeName);
    }

    /// <summary>
    /// Classifies each name once and then serves it from the cache. An aras-namespace element is
    /// SystemElement, except block, which is Block plus InteractiveElement. Every other element is
    /// InteractiveElement.
    /// </summary>
    public SchemaNodeDataTypes GetXmlSchemaTypeByNodeName(XmlQualifiedName nodeName)
    {
      if (nodeName == null)
        throw new ArgumentNullException("nodeName");

      SchemaNodeDataTypes schemaNodeType;
      if (!_schemaTypesHash.TryGetValue(nodeName, out schemaNodeType))
      {
        XmlSchemaElement xmlSchemaElement = this.GetXmlSchemaElementByName(nodeName);
        var elementType = SchemaNodeDataTypes.None;
        if (xmlSchemaElement != null)
        {
          var element = xmlSchemaElement.QualifiedName;
          if (element.Namespace == XmlNamespaceManager.LookupNamespace("aras"))
          {
            if (element.Name == "block")
            {
              elementType |= SchemaNodeDataTypes.Block;
              elementType |= SchemaNodeDataTypes.InteractiveElement;
            }
            else
            {
              elementType |= SchemaNodeDataTypes.SystemElement;
            }
          }
          else
          {
            elementType |= SchemaNodeDataTypes.InteractiveElement;
          }

          // Only the element's own type and its direct base type are checked for mixed content.
          if (xmlSchemaElement.ElementSchemaType.IsMixed ||
              (xmlSchemaElement.ElementSchemaType.BaseXmlSchemaType != null &&
               xmlSchemaElement.ElementSchemaType.BaseXmlSchemaType.IsMixed))
          {
            elementType |= SchemaNodeDataTypes.Mixed;
          }

          if (xmlSchemaElement.ElementSchemaType.BaseXmlSchemaType != null)
          {
            // Adds one content flag named after the direct base type when that base lives in the
            // aras namespace. A default-namespace element whose type derives from list gets
            // InteractiveElement | List, which is 2 + 64 = 66. Base names not listed add nothing.
            var baseElement = xmlSchemaElement.ElementSchemaType.BaseXmlSchemaType.QualifiedName;
            if (baseElement.Namespace == XmlNamespaceManager.LookupNamespace("aras"))
            {
              switch (baseElement.Name)
              {
                case "text":
                  elementType |= SchemaNodeDataTypes.Text;
                  break;
                case "string":
                  elementType |= SchemaNodeDataTypes.String;
                  break;
                case "list":
                  elementType |= SchemaNodeDataTypes.List;
                  break;
                case "listitemType":
                  elementType |= SchemaNodeDataTypes.ListItem;
                  break;
                case "imageType":
                  elementType |= SchemaNodeDataTypes.Image;
                  break;
                case "itemType":
                  elementType |= SchemaNodeDataTypes.Item;
                  break;
                case "table":
                  elementType |= SchemaNodeDataTypes.Table;
                  break;
                case "tr":
                  elementType |= SchemaNodeDataTypes.TableRow;
                  break;
                case "td":
                  elementType |= SchemaNodeDataTypes.TableCell;
                  break;
                case "itemProperty":
                  elementType |= SchemaNodeDataTypes.ItemProperty;
                  break;
              }
            }
          }
        }

        schemaNodeType = elementType;
        _schemaTypesHash.Add(nodeName, schemaNodeType);
      }

      return schemaNodeType;
    }

    /// <summary>
    /// Wraps each attribute use of the element's complex type. AttributeUses is the compiled set,
    /// which includes inherited attributes and attributes from groups. An element with a simple
    /// type yields an empty list.
    /// </summary>
    public IList<XmlSchemaAttributeExtended> GetNodeAttributesExByNodeName(XmlQualifiedName nodeName)
    {
      XmlSchemaElement xmlSchemaElement = this.GetXmlSchemaElementByName(nodeName);
      var attributesEx = new List<XmlSchemaAttributeExtended>();
      if (xmlSchemaElement.ElementSchemaType is XmlSchemaComplexType obj)
      {
        foreach (XmlSchemaAttribute xmlSchemaAttribute in obj.AttributeUses.Values.Cast<XmlSchemaAttribute>().ToList())
        {
          var attributeEx = new XmlSchemaAttributeExtended(xmlSchemaAttribute);
          attributesEx.Add(attributeEx);
        }
      }

      return attributesEx;
    }

    #endregion

  }
}
