using System;
using System.Xml;
using Aras.IOM;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Aras.Net;
using IOME = Aras.IOME;
using System.Xml.Schema;
using Newtonsoft.Json;
using Aras.TDF.Base.Properties;

namespace Aras.TDF.Base
{
  public class SchemaElementFactory
  {
    /// <summary>
    /// Returns true if object is initialized
    /// </summary>
    [DefaultValue(false)]
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Id of current <see cref="SchemaElementFactory.SchemaId"/> in table tp_xmlschema
    /// </summary>
    public string SchemaId { get; private set; }

    /// <summary>
    /// Instance of <see cref="Innovator"/> class which is used for server requests
    /// </summary>
    public Innovator InnovatorInstance { get; private set; }

    /// <summary>
    /// Instance of SchemaValidatorHelper class
    /// </summary>
    public XmlSchemaValidatorHelper ValidationHelper { get; private set; }

    internal SchemaElementExecutionContext ExecutionContext { get; private set; }

    private IOME.Evaluator _methodEvaluator;

    public IOME.Evaluator MethodEvaluator
    {
      get
      {
        if (_methodEvaluator == null)
        {
          string userId = this.InnovatorInstance.getUserID();
          IServerConnection conn = this.InnovatorInstance.getConnection();

          // Method evaluation needs the server-side connection object, so client connections are
          // rejected here. The evaluator is created once and reused.
          Server.Core.IOMConnection serverSysConnection = conn as Server.Core.IOMConnection;
          if (serverSysConnection == null)
          {
            throw new NotSupportedException("This server connection can't be used for method evaluation.");
          }         

          _methodEvaluator = new IOME.Evaluator(serverSysConnection.CCO);
        }
        return _methodEvaluator;
      }
    }

    #region Change Default language functional

    #region Private members

    //Cache for default language code
    private string _defaultLanguageCode = string.Empty;

    public string DefaultLanguageCode
    {
      get
      {
        if (string.IsNullOrEmpty(this._defaultLanguageCode))
        {
          Item getDefaultLanguage = InnovatorInstance.newItem("Method", "tp_GetDefaultLanguageCode");
          getDefaultLanguage = getDefaultLanguage.apply();
          // Any server error falls back to "en". The result is cached, so the method runs at most
          // once unless it returned an empty string.
          this._defaultLanguageCode = getDefaultLanguage.isError() ? "en" : getDefaultLanguage.getResult();
        }
        return this._defaultLanguageCode;
      }
      set
      {
        // Null or empty values are ignored, so the cached code cannot be cleared through the
        // setter.
        if (!string.IsNullOrEmpty(value))
        {
          this._defaultLanguageCode = value;
        }
      }
    }

    #endregion

    #endregion

    #region Custom content functional

    private bool _customContentEnabled;

    private bool _customContentInitialized;

    public bool CustomContentEnabled
    {
      get { return _customContentEnabled; }
      set
      {
        // Generators load only on the first enable. Disabling and re-enabling keeps the loaded
        // set, and schema elements added on the server later are not picked up.
        if (value && !_customContentInitialized)
        {
          // Load custom generators for current schema element
          LoadCustomGenerators();
          _customContentInitialized = true;
        }

        _customContentEnabled = value;
      }
    }

    #region Run-time cache

    private readonly Dictionary<SchemaNodeDataTypes, ContentGenerator> BaseGeneratorsCache =
      new Dictionary<SchemaNodeDataTypes, ContentGenerator>();

    private readonly Dictionary<string, List<ContentGeneratorController>> CustomGeneratorsCache =
      new Dictionary<string, List<ContentGeneratorController>>();

    private readonly Dictionary<string, XmlNode> ReferencesCache = new Dictionary<string, XmlNode>();

    private readonly Dictionary<string, XmlNode> DynamicContentCache = new Dictionary<string, XmlNode>();

    private readonly Dictionary<string, SchemaNodeDataTypes> TypesCache = new Dictionary<string, SchemaNodeDataTypes>();

    private readonly Dictionary<string, object> SharedData = new Dictionary<string, object>();

    #endregion

    /// <summary>
    /// Initialize new static generators for current schema (nested)
    /// </summary>
    private void LoadCustomGenerators()
    {
      // Check schema Id value
      if (!string.IsNullOrEmpty(this.SchemaId))
      {
        Item schemaElementsList = this.InnovatorInstance.newItem("tp_XmlSchemaElement", "get");
        schemaElementsList.setProperty("source_id", this.SchemaId);
        schemaElementsList = schemaElementsList.apply();

        if (!schemaElementsList.isError())
        {
          for (int i = 0, n = schemaElementsList.getItemCount(); i < n; i++)
          {
            Item elementItem = schemaElementsList.getItemByIndex(i);

            string xmlItemName = elementItem.getProperty("name");
            Item contentGeneratorItem = elementItem.getPropertyItem("content_generator");
            bool isContentDynamic = elementItem.getProperty("is_content_dynamic") == "1";
            string generatorParameters = elementItem.getProperty("generator_parameters");

            if (contentGeneratorItem != null)
            {
              List<ContentGeneratorController> controllersList;
              // Several schema element rows with the same name append to one list, and every
              // controller in that list runs in GenerateCustomContent.
              if (!this.CustomGeneratorsCache.TryGetValue(xmlItemName, out controllersList))
              {
                controllersList = new List<ContentGeneratorController>();
                this.CustomGeneratorsCache[xmlItemName] = controllersList;
              }

              string contentExecutorId = contentGeneratorItem.getID();

              ContentGeneratorController generatorController = new ContentGeneratorController(this, contentExecutorId,
                xmlItemName, isContentDynamic, generatorParameters);

              controllersList.Add(generatorController);
            }
          }
        }
      }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// SchemaElements constructor with initialization
    /// </summary>
    /// <param name="innovatorInstance"><see cref="InnovatorInstance"/></param>
    /// <param name="schemaId"><see cref="SchemaId"/></param>
    public SchemaElementFactory(Innovator innovatorInstance, string schemaId) : this(innovatorInstance, schemaId, null)
    {
    }

    /// <summary>
    /// SchemaElements constructor with initialization
    /// </summary>
    /// <param name="innovatorInstance"><see cref="InnovatorInstance"/></param>
    /// <param name="schemaId"><see cref="SchemaId"/></param>
    /// <param name="executionContext">Optional execution context of content generation</param>
    public SchemaElementFactory(Innovator innovatorInstance, string schemaId, SchemaElementExecutionContext executionContext)
    {
      // A missing context is replaced by one built from an empty string, so the property is never
      // null.
      ExecutionContext = executionContext ?? new SchemaElementExecutionContext(string.Empty);

      if ((innovatorInstance != null) && !string.IsNullOrEmpty(schemaId))
      {
        this.InnovatorInstance = innovatorInstance;
        this._originDocument = XmlHelper.CreateXmlDocument();
        this.SchemaId = schemaId;
        this.InitializeValidationHelper(schemaId);

        this.IsInitialized = true;
      }
      else
      {
        // This check reads the property, which is always null at this point in the constructor, so
        // any failed argument check throws for "innovatorInstance", even when only the schema id
        // is empty.
        if (this.InnovatorInstance == null)
        {
          throw new ArgumentNullException("innovatorInstance");
        }

        throw new ArgumentNullException("schemaId", "Schema id can't be null");
      }
    }

    /// <summary>
    /// SchemaElements constructor with initialization
    /// </summary>
    /// <param name="serverConnection"><see cref="IServerConnection"/></param>
    /// <param name="schemaId"><see cref="SchemaId"/></param>
    public SchemaElementFactory(IServerConnection serverConnection, string schemaId)
      : this(serverConnection, schemaId, null)
    {
    }

    /// <summary>
    /// SchemaElements constructor with initialization
    /// </summary>
    /// <param name="serverConnection"><see cref="IServerConnection"/></param>
    /// <param name="schemaId"><see cref="SchemaId"/></param>
    /// <param name="executionContext">Optional 'execution' context of the schema, which allows to share data within all schema elements</param>
    public SchemaElementFactory(IServerConnection serverConnection, string schemaId,
      SchemaElementExecutionContext executionContext)
      : this(new Innovator(serverConnection), schemaId, executionContext)
    {
    }

    #endregion

    #region Generate default content

    /// <summary>
    /// Generate default content for required schema element
    /// </summary>
    /// <param name="targetElement"><see cref="DocumentSchemaElement"/> object</param>
    public void GenerateBaseContent(DocumentSchemaElement targetElement)
    {
      if (targetElement != null)
      {
        ContentGenerator generator;
        // The generator is cached per schema type, so one instance is shared by all elements of
        // that type. Every type currently maps to the base generator.
        if (!this.BaseGeneratorsCache.TryGetValue(targetElement.SchemaType, out generator))
        {
          switch (targetElement.SchemaType)
          {
            case SchemaNodeDataTypes.None:
            default:
              generator = new BaseContentGenerator(this);
              break;
          }

          this.BaseGeneratorsCache[targetElement.SchemaType] = generator;
        }

        generator.GenerateContent(targetElement, this.ExecutionContext);
      }
    }

    #endregion

    /// <summary>
    /// Check if target element is dynamic. This method is checking custom content generator's only.
    /// </summary>
    /// <param name="targetNode"></param>
    /// <returns><c>False</c> if element content is static or if generator is not specified.</returns>
    public bool IsDynamicGeneratorExists(DocumentSchemaNode targetNode)
    {
      return targetNode != null && IsDynamicGeneratorExists(targetNode.NodeName);
    }

    /// <summary>
    /// Check if target element is dynamic. This method is checking custom content generator's only.
    /// </summary>
    /// <param name="elementName"></param>
    /// <returns><c>False</c> if element content is static or if generator is not specified.</returns>
    public bool IsDynamicGeneratorExists(string elementName)
    {
      List<ContentGeneratorController> contentGenerators;

      if (!string.IsNullOrEmpty(elementName))
      {
        if (CustomGeneratorsCache.TryGetValue(elementName, out contentGenerators))
        {
          foreach (var controller in contentGenerators)
          {
            if (controller.IsDynamic)
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Generate default content for required schema element (according to custom content generator)
    /// </summary>
    /// <param name="targetElement"><see cref="DocumentSchemaElement"/> object</param>
    public void GenerateCustomContent(DocumentSchemaElement targetElement)
    {
      // Nothing is generated until CustomContentEnabled has been set to true.
      if (targetElement != null && this._customContentEnabled)
      {
        string xmlItemName = targetElement.NodeName;

        if (CustomGeneratorsCache.ContainsKey(xmlItemName))
        {
          List<ContentGeneratorController> contentGenerators = CustomGeneratorsCache[xmlItemName];

          foreach (ContentGeneratorController generator in contentGenerators)
          {
            generator.GenerateContent(targetElement, this.ExecutionContext);
          }
        }
      }
    }

    /// <summary>
    /// Return initialized <see cref="DocumentSchemaNode"/> object by inner node
    /// </summary>
    /// <param name="originNode"><see cref="System.Xml.XmlNode"/> object</param>
    /// <returns>initialized instance of <see cref="DocumentSchemaNode"/></returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public DocumentSchemaNode ParseElement(XmlNode originNode)
    {
      return CreateElement(originNode);
    }

    /// <summary>
    /// Return initialized <see cref="DocumentSchemaNode"/> object by inner xml
    /// </summary>
    /// <param name="xmlContent">Xml content of node</param>
    /// <returns>initialized instance of <see cref="DocumentSchemaNode"/></returns>
    public DocumentSchemaNode ParseElement(string xmlContent)
    {
      XmlNode originNode = StringToXmlNode(xmlContent);
      return ParseElement(originNode);
    }

    /// <summary>
    /// Return initialized and generated <see cref="DocumentSchemaNode"/> object
    /// </summary>
    /// <param name="originNode"><see cref="System.Xml.XmlNode"/> object</param>
    /// <returns>initialized and generated instance of <see cref="DocumentSchemaNode"/></returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public DocumentSchemaNode NewElement(XmlNode originNode)
    {
      DocumentSchemaElement element = this.CreateElement(originNode) as DocumentSchemaElement;

      // Custom generators replace the base generator and are not added to it. When custom content
      // is disabled, an element that has custom generators gets no generated content at all.
      if (IsCustomGeneratorExists(element))
      {
        // Generate custom content for new element
        GenerateCustomContent(element);
      }
      else
      {
        // Generate default content for new element
        GenerateBaseContent(element);
      }

      return element;
    }

    /// <summary>
    /// Return initialized and generated <see cref="DocumentSchemaNode"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="DocumentSchemaNode"/></returns>
    public DocumentSchemaNode NewElement(string elementName)
    {
      XmlNode originNode = this.ConstructElementOrigin(elementName);
      return this.NewElement(originNode);
    }

    #region NewBlock

    /// <summary>
    /// Return inserted <see cref="BlockDocumentElement"/> object with first suitable name
    /// </summary>
    /// <returns>initialized and generated instance of <see cref="BlockDocumentElement"/></returns>
    public DocumentSchemaNode NewBlock()
    {
      // The first schema element of the requested type supplies the tag. An empty schema list
      // throws instead of returning null.
      var blocks = this.ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Block);
      if (blocks.Count > 0)
      {
        var xmlTag = this.ValidationHelper.GetXmlSchemaElementName(blocks[0]);
        return NewBlock(xmlTag, string.Empty);
      }

      throw new InvalidProgramException("Current schema doesn't support this element type.");
    }

    /// <summary>
    /// Return inserted <see cref="BlockDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="BlockDocumentElement"/></returns>
    public DocumentSchemaNode NewBlock(string elementName)
    {
      return NewBlock(elementName, string.Empty);
    }

    /// <summary>
    /// Return inserted <see cref="BlockDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <param name="externalBlockId">Unique <see cref="BlockDocumentElement.ReferenceId"/> for inserted block (optional)<remarks>If this parameter is empty or null, then external block won't be created.</remarks></param>
    /// <returns>initialized and generated instance of <see cref="BlockDocumentElement"/></returns>
    public DocumentSchemaNode NewBlock(string elementName, string externalBlockId)
    {
      SchemaNodeDataTypes xmlSchemeType = this.ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

      // HasFlag on a type without the Block flag, including None for unknown names, throws here.
      if (xmlSchemeType.HasFlag(SchemaNodeDataTypes.Block))
      {
        XmlNode originNode = this.ConstructElementOrigin(elementName);
        return new BlockDocumentElement(this, originNode, externalBlockId);
      }

      throw new InvalidProgramException("This element name doesn't correspond to \"Block\" type.");
    }

    #endregion

    #region NewTable

    /// <summary>
    /// Return inserted <see cref="TableDocumentElement"/> object with first suitable name
    /// </summary>
    /// <returns>initialized and generated instance of <see cref="TableDocumentElement"/></returns>
    public DocumentSchemaNode NewTable()
    {
      var tables = this.ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Table);
      if (tables.Count > 0)
      {
        var xmlTag = this.ValidationHelper.GetXmlSchemaElementName(tables[0]);
        return NewTable(xmlTag, 0, 0);
      }

      throw new InvalidProgramException("Current schema doesn't support this element type.");
    }

    /// <summary>
    /// Return inserted <see cref="TableDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="TableDocumentElement"/></returns>
    public DocumentSchemaNode NewTable(string elementName)
    {
      return NewTable(elementName, 0, 0);
    }

    /// <summary>
    /// Return inserted <see cref="TableDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">Name of tag object</param>
    /// <param name="rowCount">Count of rows</param>
    /// <param name="cellCount">Count of columns</param>
    /// <returns>initialized and generated instance of <see cref="TableDocumentElement"/></returns>
    public DocumentSchemaNode NewTable(string elementName, int rowCount, int cellCount)
    {
      SchemaNodeDataTypes xmlSchemeType = this.ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

      if (xmlSchemeType.HasFlag(SchemaNodeDataTypes.Table))
      {
        XmlNode originNode = this.ConstructElementOrigin(elementName);
        return new TableDocumentElement(this, originNode, rowCount, cellCount);
      }

      throw new InvalidProgramException("This element name doesn't correspond to \"Table\" type.");
    }

    #endregion

    #region NewList

    /// <summary>
    /// Return inserted <see cref="ListDocumentElement"/> object with first suitable name
    /// </summary>
    /// <returns>initialized and generated instance of <see cref="ListDocumentElement"/></returns>
    public DocumentSchemaNode NewList()
    {
      var lists = this.ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.List);
      if (lists.Count > 0)
      {
        var xmlTag = this.ValidationHelper.GetXmlSchemaElementName(lists[0]);
        return NewList(xmlTag, 0);
      }

      throw new InvalidProgramException("Current schema doesn't support this element type.");
    }

    /// <summary>
    /// Return inserted <see cref="ListDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="ListDocumentElement"/></returns>
    public DocumentSchemaNode NewList(string elementName)
    {
      return NewList(elementName, 0);
    }

    /// <summary>
    /// Return inserted <see cref="ListDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <param name="itemCount">Count of <see cref="ListItemDocumentElement"/> objects</param>
    /// <returns>initialized and generated instance of <see cref="ListDocumentElement"/></returns>
    public DocumentSchemaNode NewList(string elementName, int itemCount)
    {
      SchemaNodeDataTypes xmlSchemeType = this.ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

      if (xmlSchemeType.HasFlag(SchemaNodeDataTypes.List))
      {
        XmlNode originNode = this.ConstructElementOrigin(elementName);
        return new ListDocumentElement(this, originNode, itemCount);
      }

      throw new InvalidProgramException("This element name doesn't correspond to \"List\" type.");
    }

    #endregion

    #region NewText

    /// <summary>
    /// Return inserted <see cref="TextDocumentElement"/> object with first suitable name
    /// </summary>
    /// <returns>initialized and generated instance of <see cref="TextDocumentElement"/></returns>
    public DocumentSchemaNode NewText()
    {
      var texts = this.ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Text);
      if (texts.Count > 0)
      {
        var xmlTag = this.ValidationHelper.GetXmlSchemaElementName(texts[0]);
        return NewText(xmlTag, string.Empty);
      }

      throw new InvalidProgramException("Current schema doesn't support this element type.");
    }

    /// <summary>
    /// Return inserted <see cref="TextDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="TextDocumentElement"/></returns>
    public DocumentSchemaNode NewText(string elementName)
    {
      return NewText(elementName, string.Empty);
    }

    /// <summary>
    /// Return inserted <see cref="TextDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <param name="initialText">Initial text of new text element</param>
    /// <returns>initialized and generated instance of <see cref="TextDocumentElement"/></returns>
    public DocumentSchemaNode NewText(string elementName, string initialText)
    {
      SchemaNodeDataTypes xmlSchemeType = this.ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

      if (xmlSchemeType.HasFlag(SchemaNodeDataTypes.Text))
      {
        XmlNode originNode = this.ConstructElementOrigin(elementName);
        return new TextDocumentElement(this, originNode, initialText);
      }

      throw new InvalidProgramException("This element name doesn't correspond to \"Text\" type.");
    }

    #endregion

    #region NewItemProperty

    /// <summary>
    /// Return inserted <see cref="ItemPropertyDocumentElement"/> object with first suitable name
    /// </summary>
    /// <returns>initialized and generated instance of <see cref="ItemPropertyDocumentElement"/></returns>
    public DocumentSchemaNode NewItemProperty()
    {
      var itemProperties = this.ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.ItemProperty);
      if (itemProperties.Count > 0)
      {
        var xmlTag = this.ValidationHelper.GetXmlSchemaElementName(itemProperties[0]);
        return NewItemProperty(xmlTag);
      }

      throw new InvalidProgramException("Current schema doesn't support this element type.");
    }

    /// <summary>
    /// Return inserted <see cref="ItemPropertyDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <param name="propertyName">Name of item's property</param>
    /// <returns>initialized and generated instance of <see cref="ItemPropertyDocumentElement"/></returns>
    [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ItemProperty")]
    public DocumentSchemaNode NewItemProperty(string elementName, string propertyName)
    {
      SchemaNodeDataTypes xmlSchemeType = this.ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

      if (xmlSchemeType.HasFlag(SchemaNodeDataTypes.ItemProperty))
      {
        XmlNode originNode = this.ConstructElementOrigin(elementName);
        return new ItemPropertyDocumentElement(this, originNode, propertyName);
      }

      throw new InvalidProgramException("This element name doesn't correspond to \"ItemProperty\" type.");
    }

    /// <summary>
    /// Return inserted <see cref="ItemPropertyDocumentElement"/> object
    /// </summary>
    /// <param name="elementName">name of tag object</param>
    /// <returns>initialized and generated instance of <see cref="ItemPropertyDocumentElement"/></returns>
    public DocumentSchemaNode NewItemProperty(string elementName)
    {
      return NewItemProperty(elementName, string.Empty);
    }

    #endregion

    /// <summary>
    /// <see cref="DocumentSchemaElement"/> object to <see cref="System.Xml.XmlNodeType"/> factory
    /// </summary>
    /// <param name="originNode"><see cref="System.Xml.XmlNode"/> object</param>
    /// <returns><see cref="DocumentSchemaNode "/> object</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    private DocumentSchemaNode CreateElement(XmlNode originNode)
    {
      DocumentSchemaNode resultElement = null;

      if (originNode == null)
      {
        return null;
      }

      if (originNode.NodeType == XmlNodeType.Element)
      {
        SchemaNodeDataTypes targetType = this.GetElementTypeByNodeName(originNode.Name);

        // Nodes from another document are deep-imported first, so the created element always wraps
        // a node owned by this factory's document. The caller's node is left untouched, and later
        // edits do not reach it.
        if (originNode.OwnerDocument != this._originDocument)
        {
          originNode = this._originDocument.ImportNode(originNode, true);
        }

        // The checks run in a fixed order and the first matching flag wins. A type carrying both
        // Block and Text flags becomes a block element, so reordering these branches changes which
        // element class is created.
        if (targetType.HasFlag(SchemaNodeDataTypes.Block))
        {
          resultElement = new BlockDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.Table))
        {
          resultElement = new TableDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.TableRow))
        {
          resultElement = new TableRowDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.TableCell))
        {
          resultElement = new TableCellDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.Image))
        {
          resultElement = new ImageDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.Item))
        {
          resultElement = new ItemDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.List))
        {
          resultElement = new ListDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.ListItem))
        {
          resultElement = new ListItemDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.Text))
        {
          resultElement = new TextDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.String))
        {
          resultElement = new StringDocumentElement(this, originNode);
        }
        else if (targetType.HasFlag(SchemaNodeDataTypes.ItemProperty))
        {
          resultElement = new ItemPropertyDocumentElement(this, originNode);
        }
        else
        {
          resultElement = new DocumentSchemaElement(this, originNode);
        }
      }
      else if (originNode.NodeType == XmlNodeType.Text)
      {
        resultElement = CreateTextNode(originNode);
      }

      return resultElement;
    }

    #region NewTextNode

    /// <summary>
    /// Returns <see cref="DocumentSchemaNode"/> object
    /// </summary>
    /// <returns><see cref="DocumentSchemaNode"/> object</returns>
    public DocumentSchemaNode CreateTextNode()
    {
      return this.CreateTextNode(null);
    }

    /// <summary>
    /// Returns <see cref="DocumentSchemaNode"/> object
    /// </summary>
    /// <param name="originNode"><see cref=" System.Xml.XmlNode"/> object</param>
    /// <returns><see cref="DocumentSchemaNode"/> object</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public DocumentSchemaNode CreateTextNode(XmlNode originNode)
    {
      originNode = originNode != null && originNode.NodeType == XmlNodeType.Text
        ? originNode
        : this._originDocument.CreateTextNode(string.Empty);
      return new DocumentTextNode(this, originNode);
    }

    #endregion

    #region Base methods

    /// <summary>
    /// Returns schema type of element by name
    /// </summary>
    /// <param name="nodeName">Name of xml-node</param>
    /// <returns>Schema type as <see cref="SchemaNodeDataTypes"/> value</returns>
    public SchemaNodeDataTypes GetElementTypeByNodeName(string nodeName)
    {
      // Types are cached per name, including names the schema does not know. A schema change needs
      // a new factory to take effect.
      if (!this.TypesCache.ContainsKey(nodeName))
      {
        this.TypesCache[nodeName] = ValidationHelper.GetXmlSchemaTypeByNodeName(nodeName);
      }

      return this.TypesCache[nodeName];
    }

    /// <summary>
    /// Returns list of child elements names which targetElement can contain
    /// </summary>
    /// <param name="targetElement"><see cref="DocumentSchemaElement"/> object</param>
    /// <returns>Array of element names</returns>
    public virtual string[] GetExpectedChildNames(DocumentSchemaElement targetElement)
    {
      if (targetElement == null)
      {
        return null;
      }

      return this.GetExpectedChildNames(targetElement.Origin, SchemaNodeDataTypes.None);
    }

    /// <summary>
    /// Returns list of child elements names which targetElement can contain recursively or by required type
    /// </summary>
    /// <param name="targetElement"><see cref="DocumentSchemaElement"/> object</param>
    /// <param name="schemaType">Optional (0 default) <see cref="SchemaNodeDataTypes"/> schema type</param>
    /// <returns>Array of element names</returns>
    public virtual string[] GetExpectedChildNames(DocumentSchemaElement targetElement, SchemaNodeDataTypes schemaType)
    {
      if (targetElement == null)
      {
        return null;
      }

      return this.GetExpectedChildNames(targetElement.Origin, schemaType);
    }

    /// <summary>
    /// Returns list of child elements names which targetElement can contain recursively or by required type
    /// </summary>
    /// <param name="targetNode"><see cref="DocumentSchemaElement"/> object</param>
    /// <returns>Array of element names</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public virtual string[] GetExpectedChildNames(XmlNode targetNode)
    {
      if (targetNode == null)
      {
        return null;
      }

      return GetExpectedChildNames(targetNode, SchemaNodeDataTypes.None);
    }

    /// <summary>
    /// Returns list of child elements names which targetElement can contain recursively or by required type
    /// </summary>
    /// <param name="targetNode"><see cref="DocumentSchemaElement"/> object</param>
    /// <param name="schemaType">Optional (0 default) <see cref="SchemaNodeDataTypes"/> schema type</param>
    /// <returns>Array of element names</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public virtual string[] GetExpectedChildNames(XmlNode targetNode, SchemaNodeDataTypes schemaType)
    {
      if (targetNode == null)
      {
        throw new ArgumentNullException("targetNode");
      }

      var elements = this.ValidationHelper.GetInsertElements(targetNode);

      List<string> childElementNamesList = new List<string>();
      foreach (var schemaElement in elements)
      {
        // None means no filter. Otherwise an element is kept when its type contains every flag in
        // schemaType.
        if (schemaType != SchemaNodeDataTypes.None)
        {
          SchemaNodeDataTypes type = this.ValidationHelper.GetXmlSchemaTypeByNodeName(schemaElement.QualifiedName);

          //Add element name to list if schema type of element is equal with required
          if (type.HasFlag(schemaType))
          {
            childElementNamesList.Add(this.ValidationHelper.GetXmlSchemaElementName(schemaElement));
          }
        }
        else
        {
          childElementNamesList.Add(this.ValidationHelper.GetXmlSchemaElementName(schemaElement));
        }
      }
      return childElementNamesList.ToArray();
    }

    #endregion

    #region Reference and dynamic content functional

    /// <summary>
    /// Returns external blocks (aras:block element) by reference Id
    /// </summary>
    /// <param name="referenceBlockId"><see cref="BlockDocumentElement.ReferenceId"/> property of required block.</param>
    /// <returns>Reference node of required block</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode GetExternalBlockReferenceNode(string referenceBlockId)
    {
      XmlNode referenceNode = null;

      if (!string.IsNullOrEmpty(referenceBlockId))
      {
        referenceNode = GetReferenceNodeByAttribute("blockId", referenceBlockId);

        // A cache miss triggers a server call through the configured item type and method, in the
        // default language. Every returned reference is merged into the cache, and the lookup is
        // then retried once.
        if (referenceNode == null)
        {
          Item externalBlock = this.InnovatorInstance.newItem(ExecutionContext.DocumentItemType,
            ExecutionContext.ContentBuilderMethod);
          externalBlock.setID(referenceBlockId);
          externalBlock.setAttribute("language", this.DefaultLanguageCode);
          externalBlock.setAttribute("by-reference", "external");

          externalBlock = externalBlock.apply();

          if (!externalBlock.isError())
          {
            XmlDocument document = new XmlDocument();
            XmlHelper.LoadXml(document, externalBlock.getResult());

            XmlNodeList references = document.DocumentElement?.SelectNodes("aras:references/*[@ref-id]",
              this.ValidationHelper.XmlNamespaceManager);

            if (references != null)
            {
              foreach (XmlElement reference in references)
              {
                // Add all references from external block (content generator chain)
                AddReference(reference);
              }
              // The result is still null when the server answers without a reference whose
              // "blockId" matches. A server error raises ArgumentException with the server message
              // instead.
              referenceNode = GetReferenceNodeByAttribute("blockId", referenceBlockId);
            }
          }
          else
          {
            throw new ArgumentException(externalBlock.getErrorString());
          }
        }
      }

      return referenceNode;
    }

    /// <summary>
    /// Returns reference node by Id
    /// </summary>
    /// <param name="referenceId">Id of reference</param>
    /// <returns>XmlNode with reference content</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode GetReferenceNodeById(string referenceId)
    {
      if (string.IsNullOrEmpty(referenceId) || !this.ReferencesCache.ContainsKey(referenceId))
      {
        return null;
      }

      return this.ReferencesCache[referenceId];
    }

    /// <summary>
    /// Returns reference node by attribute
    /// <param name="attributeName">Attribute name</param>
    /// <param name="attributeValue">Attribute value</param>
    /// </summary>
    /// <returns>XmlNode with reference content or null</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode GetReferenceNodeByAttribute(string attributeName, string attributeValue)
    {
      if (!string.IsNullOrEmpty(attributeName))
      {
        foreach (XmlNode reference in ReferencesCache.Values)
        {
          var attribute = reference.Attributes?[attributeName];

          // Only the value of the named attribute is compared, as an exact string. The first match
          // in dictionary order is returned.
          if ((attribute != null) && (attribute.Value == attributeValue))
          {
            return reference;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// returns dynamic content for inner schemaNode
    /// </summary>
    /// <param name="schemaNode">initialized instance of <see cref="DocumentSchemaNode"/></param>
    /// <returns><c>null</c> if schemaNode is not dynamic</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode GetDynamicContent(DocumentSchemaNode schemaNode)
    {
      DocumentSchemaElement schemaElement = schemaNode as DocumentSchemaElement;

      XmlNode contentNode = null;

      if ((schemaElement != null) && (schemaElement.ContentType == ElementContentType.Dynamic))
      {
        string contentId = schemaElement.GetAttribute("aras:id");

        // The clone is cached before generation starts, so a recursive call that reaches the same
        // "aras:id" finds the entry and returns instead of looping. Generation then fills the
        // cached clone in place.
        if (!this.DynamicContentCache.TryGetValue(contentId, out contentNode))
        {
          contentNode = schemaElement.Origin.Clone();
          // The "aras:id" attribute is read as-is. An element without it still gets a cache entry
          // under its empty key, and all such elements share that one entry.
          this.DynamicContentCache.Add(contentId, contentNode);

          //Get initialized schema element
          var parsedDynamicContent = this.ParseElement(contentNode) as DocumentSchemaElement;

          //For generating dynamic content for content node (Recursive)
          GenerateCustomContent(parsedDynamicContent);
        }
      }

      return contentNode;
    }

    #endregion

    #region Content type

    /// <summary>
    /// Returns <see cref="DocumentSchemaNode"/> generator content type
    /// </summary>
    /// <param name="schemaNode"><see cref="DocumentSchemaNode"/> object</param>
    /// <returns><see cref="ElementContentType"/> value</returns>
    public ElementContentType GetElementContentType(DocumentSchemaNode schemaNode)
    {
      // Elements with custom generators are Static unless at least one of those generators is
      // dynamic. Elements without any are Common.
      if (IsCustomGeneratorExists(schemaNode))
      {
        if (!IsDynamicGeneratorExists(schemaNode))
        {
          return ElementContentType.Static;
        }

        return ElementContentType.Dynamic;
      }

      return ElementContentType.Common;
    }

    #endregion

    #region Reference node functional

    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode CreateNewReferenceNode(SchemaNodeDataTypes schemaType)
    {
      return this.CreateNewReferenceNode(schemaType, DocumentationUtilities.NewGuid());
    }

    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode CreateNewReferenceNode(SchemaNodeDataTypes schemaType, string referenceId)
    {
      XmlNode referenceNode = null;

      var referenceNodeName = GetElementReferenceNodeName(schemaType);

      if (!string.IsNullOrEmpty(referenceNodeName))
      {
        XmlElement originElement = (XmlElement)this.ConstructElementOrigin(referenceNodeName);
        originElement.SetAttribute("ref-id", referenceId);
        // New reference nodes start with an empty JSON object for their properties and are
        // registered right away. An unsupported type returns null and registers nothing.
        originElement.SetAttribute("referenceProperties", "{}");

        AddReference(originElement);

        referenceNode = originElement;
      }

      return referenceNode;
    }

    /// <summary>
    /// Returns name of xml-element which contains reference data according to <see cref="SchemaNodeDataTypes"/>
    /// </summary>
    /// <param name="schemaType">Schema type</param>
    /// <returns>Name of xml-element for reference node</returns>
    public static string GetElementReferenceNodeName(SchemaNodeDataTypes schemaType)
    {
      // Flags are tested in a fixed order, so a type with both Block and Image flags maps to
      // "aras:block".
      if (schemaType.HasFlag(SchemaNodeDataTypes.Block))
      {
        return "aras:block";
      }

      if (schemaType.HasFlag(SchemaNodeDataTypes.Image))
      {
        return "aras:image";
      }

      if (schemaType.HasFlag(SchemaNodeDataTypes.Item))
      {
        return "aras:item";
      }

      if (schemaType.HasFlag(SchemaNodeDataTypes.String))
      {
        return "aras:link";
      }

      return string.Empty;
    }

    #endregion

    /// <summary>
    /// Returns <see cref="System.Xml.XmlNode"/> object for new <see cref="DocumentSchemaElement"/> (NewElement method)
    /// </summary>
    /// <param name="elementName">Name of tag object</param>
    /// <returns><see cref="System.Xml.XmlNode"/> object with empty content</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode ConstructElementOrigin(string elementName)
    {
      // Blank names and names the schema does not contain return null. Callers such as NewBlock
      // then pass that null on to element constructors.
      if (!string.IsNullOrWhiteSpace(elementName) && this.ValidationHelper.IsSchemaContains(elementName))
      {
        // The prefix is the text before the first colon. For example, "aras:block" gives prefix
        // "aras" and local name "block", and a name without a colon gives an empty prefix resolved
        // as the default namespace.
        var prefix = elementName.Contains(":") ? elementName.Substring(0, elementName.IndexOf(":", StringComparison.Ordinal)) : string.Empty;
        var localElementName = string.IsNullOrEmpty(prefix) ? elementName : elementName.Substring(elementName.IndexOf(":", StringComparison.Ordinal) + 1);
        var schemaUri = this.ValidationHelper.XmlNamespaceManager.LookupNamespace(prefix);

        return this._originDocument.CreateElement(prefix, localElementName, schemaUri);
      }

      return null;
    }

    #region Private members

    #region Fields

    private readonly XmlDocument _originDocument;

    #endregion

    public bool IsCustomGeneratorExists(DocumentSchemaNode targetElement)
    {
      return targetElement != null && CustomGeneratorsCache.ContainsKey(targetElement.NodeName);
    }

    #region Utilities

    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
    private void InitializeValidationHelper(string schemaId)
    {
      Item xmlSchemaItem =
        this.InnovatorInstance.applyAML("<AML><Item type=\"tp_XmlSchema\" id=\"" + System.Security.SecurityElement.Escape(schemaId) + "\"  action=\"get\"/></AML>");

      if (!xmlSchemaItem.isError())
      {
        XmlSchema schema;
        using (var file = new System.IO.StringReader(xmlSchemaItem.getProperty("content")))
        {
          using (var xmlReader = XmlReader.Create(file))
          {
            // The handler discards schema read warnings and errors rather than letting them throw.
            // A malformed "content" property then surfaces later, inside the validation helper.
            schema = XmlSchema.Read(xmlReader, (sender, e) => { });
          }
        }

        XmlSchema extendedSchema;
        using (var fileExt = new System.IO.StringReader(Resources.Aras))
        {
          using (var xmlReaderExt = XmlReader.Create(fileExt))
          {
            extendedSchema = XmlSchema.Read(xmlReaderExt, (sender, e) => { });
          }
        }

        this.ValidationHelper = new XmlSchemaValidatorHelper(schema, extendedSchema);

        //Create namespace manager for customs XmlNodes
        IDictionary<string, string> namespacesDictionary = this.ValidationHelper.XmlNamespaceManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);
        // This manager is filled from the schema namespaces but is never stored or returned, so it
        // has no effect outside this method.
        XmlNamespaceManager manager = new XmlNamespaceManager(this._originDocument.NameTable);

        foreach (string schemaNamespace in namespacesDictionary.Keys)
        {
          manager.AddNamespace(schemaNamespace, namespacesDictionary[schemaNamespace]);
        }
      }
      else
      {
        throw new InvalidOperationException(xmlSchemaItem.getErrorString());
      }
    }

    #endregion

    #region StringToDocumentSchemaNode

    /// <summary>
    /// Return <see cref="System.Xml.XmlNode"/> object by required content
    /// </summary>
    /// <param name="nodeXml">Inner content of origin node</param>
    /// <returns><see cref="System.Xml.XmlNode"/> object</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public XmlNode StringToXmlNode(string nodeXml)
    {
      StringBuilder buffer = new StringBuilder();
      IDictionary<string, string> namespacesDictionary =
        this.ValidationHelper.XmlNamespaceManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

      // The fragment is wrapped in a synthetic root that declares every prefixed schema namespace,
      // so prefixed tags such as "aras:block" parse without their own declarations. Only the first
      // child is returned, so for "<a/><b/>" the result is the "a" node and "b" is dropped.
      buffer.Append("<RootElement");

      foreach (string schemaNamespace in namespacesDictionary.Keys)
      {
        // The default namespace has an empty prefix and is never declared. Unprefixed names in the
        // fragment therefore stay in no namespace.
        if (!string.IsNullOrEmpty(schemaNamespace))
        {
          buffer.Append(" xmlns").Append(!string.IsNullOrEmpty(schemaNamespace) ? ":" : string.Empty)
            .Append(schemaNamespace);
          buffer.Append("=\"").Append(namespacesDictionary[schemaNamespace]).Append('"');
        }
      }

      buffer.Append('>');
      buffer.Append(nodeXml);
      buffer.Append("</RootElement>");

      try
      {
        XmlDocument document = XmlHelper.CreateXmlDocument();
        XmlHelper.LoadXml(document, buffer.ToString());

        return document.DocumentElement.FirstChild;
      }
      catch (XmlException)
      {
        return null;
      }
    }

    #endregion

    #region Export to XML

    /// <summary>
    /// Returns correct aras-xml based on current element and containing links and blocks
    /// </summary>
    /// <param name="targetElement">Current <see cref="DocumentSchemaNode"/> object</param>
    /// <returns>Correct aras-xml</returns>
    public string ExportElementToXml(DocumentSchemaNode targetElement)
    {
      return ExportElementsToXml(new List<DocumentSchemaNode> { targetElement });
    }

    /// <summary>
    /// Returns correct aras-xml based on list of top-level child elements and containing links and blocks
    /// </summary>
    /// <param name="elementsList">List of top-level child elements</param>
    /// <returns>XML string with export result</returns>
    public string ExportElementsToXml(IList<DocumentSchemaNode> elementsList)
    {
      if ((elementsList != null) && (elementsList.Count > 0))
      {
        // The wrapper, content, references and generated content nodes all go through NewElement,
        // so any generators configured for those names also run on them.
        DocumentSchemaElement xmlDocument = (DocumentSchemaElement)this.NewElement("aras:document");
        DocumentSchemaElement contentNode = (DocumentSchemaElement)this.NewElement("aras:content");
        DocumentSchemaElement referencesNode = (DocumentSchemaElement)this.NewElement("aras:references");
        DocumentSchemaElement generatedContent = (DocumentSchemaElement)this.NewElement("aras:generatedContent");

        Dictionary<string, XmlNode> localReferencesDictionary = new Dictionary<string, XmlNode>();
        Dictionary<string, XmlNode> localGeneratedContentDictionary = new Dictionary<string, XmlNode>();

        xmlDocument.AddChild(contentNode);
        xmlDocument.AddChild(referencesNode);
        xmlDocument.AddChild(generatedContent);

        //Add content and 'recursively' search for links and blocks (only those that are used in each element content)
        foreach (var element in elementsList)
        {
          // Each element is moved under "aras:content" as a child of the new wrapper. The
          // references are collected from the cache, not from the exported tree, and only for ids
          // actually used inside these elements.
          contentNode.AddChild(element);

          SearchReferenceNodesRecursively(element, localReferencesDictionary);
          SearchGeneratedContentNodesRecursively(element, localGeneratedContentDictionary);
        }

        //Add found links and blocks to "references" element
        foreach (var reference in localReferencesDictionary.Values)
        {
          // Clones are appended so the cached reference nodes stay usable for later exports and
          // lookups.
          referencesNode.Origin.AppendChild(reference.Clone());
        }

        foreach (var content in localGeneratedContentDictionary.Values)
        {
          generatedContent.Origin.AppendChild(content.Clone());
        }

        // An empty or null list returns an empty string instead of a document.
        return xmlDocument.Origin.OuterXml;
      }

      return string.Empty;
    }

    #endregion

    /// <summary>
    /// Add reference to document cache
    /// </summary>
    /// <param name="referenceXml">String with xml-content</param>
    public void AddReference(string referenceXml)
    {
      XmlNode xmlReference = this.StringToXmlNode(referenceXml);

      AddReference(xmlReference);
    }

    /// <summary>
    /// Add either link or block to document cache
    /// </summary>
    /// <param name="referenceNode">Reference node which contains required information</param>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public void AddReference(XmlNode referenceNode)
    {
      if (referenceNode != null)
      {
        string referenceId = ((XmlElement)referenceNode).GetAttribute("ref-id");

        // The first node registered for a "ref-id" wins and later ones with the same id are
        // ignored. Nodes without a "ref-id" are never cached, and a node that is not an XmlElement
        // fails the cast above.
        if (!string.IsNullOrEmpty(referenceId) && !this.ReferencesCache.ContainsKey(referenceId))
        {
          // Cached nodes must belong to the owned document so they can be cloned and appended into
          // elements built by this factory. For example, export appends them under
          // "aras:references" of a document built here.
          if (referenceNode.OwnerDocument != this._originDocument)
          {
            referenceNode = this._originDocument.ImportNode(referenceNode, true);
          }

          this.ReferencesCache.Add(referenceId, referenceNode);
        }
      }
    }

    /// <summary>
    /// Add dynamic content to document cache
    /// </summary>
    /// <param name="contentNode">Element node which contains required information</param>
    private void AddDynamicContentNode(XmlNode contentNode)
    {
      if (contentNode != null)
      {
        // Nodes that are not XmlElements fail this cast. Nodes without "aras:id" are skipped, and
        // the first node seen for an id is kept.
        string contentId = ((XmlElement)contentNode).GetAttribute("aras:id");

        if (!string.IsNullOrEmpty(contentId) && !this.DynamicContentCache.ContainsKey(contentId))
        {
          if (contentNode.OwnerDocument != this._originDocument)
          {
            contentNode = this._originDocument.ImportNode(contentNode, true);
          }

          this.DynamicContentCache.Add(contentId, contentNode);
        }
      }
    }

    /// <summary>
    /// Parsing custom aras-xml (xmlDocument) to <see cref="DocumentSchemaNode"/> object
    /// </summary>
    /// <param name="targetDocument">Target <see cref="System.Xml.XmlDocument"/> object</param>
    /// <returns><see cref="DocumentSchemaNode"/> object</returns>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes",
      MessageId = "System.Xml.XmlNode")]
    public DocumentSchemaNode ParseDocument(XmlDocument targetDocument)
    {
      if (targetDocument != null)
      {
        try
        {
          //Start parsing document
          XmlHelper.LoadXml(this._originDocument, targetDocument.OuterXml);
          ReferencesCache.Clear();
          var rootElement = this._originDocument.DocumentElement;                  

          if (rootElement != null)
          {
            // Get all links and blocks from aras:references node and add to schema cache
            foreach (XmlElement referenceNode in rootElement.SelectNodes("aras:references/*[@ref-id]", this.ValidationHelper.XmlNamespaceManager))
            {
              AddReference(referenceNode);
            }

            // Get all generated content nodes from aras:generatedContent node and add to schema cache
            foreach (XmlElement contentNode in rootElement.SelectNodes("aras:generatedContent/*", this.ValidationHelper.XmlNamespaceManager))
            {
              AddDynamicContentNode(contentNode);
            }

            var rootElementContent = rootElement.SelectSingleNode("aras:content", this.ValidationHelper.XmlNamespaceManager) as XmlElement;

            // Only the first child of "aras:content" is parsed, so additional top-level content
            // elements are not returned.
            return this.ParseElement(rootElementContent?.FirstChild);
          }
        }
        catch (XmlException)
        {
        }
      }

      return null;
    }

    /// <summary>
    /// Recursively get all links and blocks inside target node
    /// </summary>
    /// <param name="targetElement">Root node for searching reference nodes</param>
    /// <param name="targetDictionary">Target dictionary of reference nodes</param>
    /// <returns>Dictionary which contains links and blocks (key - id of reference node, value - reference node)</returns>
    public Dictionary<string, XmlNode> SearchReferenceNodesRecursively(DocumentSchemaNode targetElement, Dictionary<string, XmlNode> targetDictionary)
    {
      if (targetDictionary == null)
      {
        targetDictionary = new Dictionary<string, XmlNode>();
      }

      if (targetElement != null)
      {
        ExternalDocumentElement externalElement = targetElement as ExternalDocumentElement;

        XmlNode reference;
        // The first reference found for an id is kept, and ids missing from the factory cache are
        // skipped silently. Children are searched even when the parent is not an external element.
        if ((externalElement != null) && (!string.IsNullOrEmpty(externalElement.ReferenceId)) &&
            (!targetDictionary.ContainsKey(externalElement.ReferenceId)) &&
            this.ReferencesCache.TryGetValue(externalElement.ReferenceId, out reference))
        {
          targetDictionary[externalElement.ReferenceId] = reference;
        }

        foreach (var child in targetElement.Childs)
        {
          SearchReferenceNodesRecursively(child, targetDictionary);
        }
      }
      return targetDictionary;
    }

    /// <summary>
    /// Recursively get all links and blocks inside target node
    /// </summary>
    /// <param name="targetElement">Root node for searching reference nodes</param>
    /// <returns>Dictionary which contains links and blocks (key - id of reference node, value - reference node)</returns>
    public Dictionary<string, XmlNode> SearchReferenceNodesRecursively(DocumentSchemaNode targetElement)
    {
      Dictionary<string, XmlNode> referencesDictionary = new Dictionary<string, XmlNode>();

      return this.SearchReferenceNodesRecursively(targetElement, referencesDictionary);
    }

    /// <summary>
    /// Recursively get all dynamic content nodes inside target node
    /// </summary>
    /// <param name="targetElement">Root node for searching content nodes</param>
    /// <param name="targetDictionary">Target dictionary of content nodes</param>
    /// <returns>Dictionary which contains dynamic content nodes (key - id of content node, value - content node)</returns>
    public Dictionary<string, XmlNode> SearchGeneratedContentNodesRecursively(DocumentSchemaNode targetElement, Dictionary<string, XmlNode> targetDictionary)
    {
      if (targetDictionary == null)
      {
        targetDictionary = new Dictionary<string, XmlNode>();
      }

      if (targetElement != null)
      {
        var targetSchemaElement = targetElement as DocumentSchemaElement;
        if (targetSchemaElement != null)
        {
          XmlNode content;

          // The lookup uses the element's Uid. In GetDynamicContent the cache is keyed by the
          // "aras:id" attribute instead, so both must hold the same value for generated content to
          // be exported.
          if ((targetSchemaElement.ContentType == ElementContentType.Dynamic) && 
              !targetDictionary.ContainsKey(targetSchemaElement.Uid) && 
              DynamicContentCache.TryGetValue(targetSchemaElement.Uid, out content))
          {
            targetDictionary.Add(targetSchemaElement.Uid, content); 
          }
        }
        foreach (var child in targetElement.Childs)
        {
          SearchGeneratedContentNodesRecursively(child, targetDictionary);
        }
      }
      return targetDictionary;
    }

    /// <summary>
    /// Recursively get all dynamic content nodes inside target node
    /// </summary>
    /// <param name="targetElement">Root node for searching content nodes</param>
    /// <returns>Dictionary which contains dynamic content nodes (key - id of content node, value - content node)</returns>
    public Dictionary<string, XmlNode> SearchGeneratedContentNodesRecursively(DocumentSchemaNode targetElement)
    {
      Dictionary<string, XmlNode> referencesDictionary = new Dictionary<string, XmlNode>();

      return this.SearchGeneratedContentNodesRecursively(targetElement, referencesDictionary);
    }

    #region Shared Data

    /// <summary>
    /// Gets shared data from schema's resource pool
    /// </summary>
    /// <param name="dataKey">Key, which is associated with required object</param>
    /// <returns><c>Null</c> if data with for required key doesn't exist</returns>
    public object GetSharedData(string dataKey)
    {
      // A null key throws from the dictionary. A missing key yields null, the same result as a
      // stored null.
      if (!this.SharedData.ContainsKey(dataKey))
      {
        return null;
      }

      return this.SharedData[dataKey];
    }
    /// <summary>
    /// Sets shared data into schema's resource pool
    /// </summary>
    /// <param name="dataKey">Key, which is associated with required object</param>
    /// <param name="data">Required object or value</param>
    public void SetSharedData(string dataKey, object data)
    {
      this.SharedData[dataKey] = data;
    }

    #endregion

    #endregion
  }
}
