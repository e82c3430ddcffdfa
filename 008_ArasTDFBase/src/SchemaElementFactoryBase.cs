using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Aras.IOM;

namespace Aras.TDF.Base
{
    #region SchemaElementFactoryBase
    /// <summary>
    /// This class used for instantiation, parsing and creation of instances based on <see cref="XmlSchema"/>.
    /// </summary>
    public class SchemaElementFactoryBase
    {
        #region Fields

        /// <summary>
        /// Default language code (used for request to external blocks). 
        /// </summary>
        protected string _defaultLanguageCode = string.Empty;

        /// <summary>
        /// Cache of custom content generators. <see cref="ContentGeneratorControllerBase"/>
        /// </summary>
        protected Dictionary<string, List<ContentGeneratorControllerBase>> CustomGeneratorsCache
            = new Dictionary<string, List<ContentGeneratorControllerBase>>();

        /// <summary>
        /// Cache of basic content generators.<see cref="BaseContentGenerator"/>
        /// </summary>
        protected Dictionary<SchemaNodeDataTypes, ContentGenerator> BaseGeneratorsCache =
            new Dictionary<SchemaNodeDataTypes, ContentGenerator>();

        /// <summary>
        /// Cache of reference nodes.
        /// </summary>
        protected Dictionary<string, XmlNode> ReferencesCache
            = new Dictionary<string, XmlNode>();

        /// <summary>
        /// Cache of generated nodes whose content is dynamic to prevent unnecessary generation of the same content.
        /// </summary>
        protected Dictionary<string, XmlNode> DynamicContentCache
            = new Dictionary<string, XmlNode>();

        /// <summary>
        /// Cache of schema types.<see cref="SchemaNodeDataTypes"/>
        /// </summary>
        protected Dictionary<string, SchemaNodeDataTypes> TypesCache
            = new Dictionary<string, SchemaNodeDataTypes>();

        /// <summary>
        /// Additional shared data storage for Content Generators.
        /// <see cref="ContentGeneratorControllerBase"/>
        /// </summary>
        protected Dictionary<string, object> SharedData = new Dictionary<string, object>();

        /// <summary>
        /// Schema-informed document with HTML nodes.
        /// </summary>
        protected readonly XmlDocument _originDocument;

        /// <summary>
        /// Capability of obtain user-defined generated content
        /// </summary>
        protected bool _customContentEnabled;

        /// <summary>
        /// Is user-defined generators are initialized.
        /// </summary>
        protected bool _customContentInitialized;

        #endregion

        #region Properties

        /// <summary>
        /// Default language code (used for request to external blocks).
        /// </summary>
        public string DefaultLanguageCode
        {
            get
            {
                if (string.IsNullOrEmpty(_defaultLanguageCode))
                {
                    // The code is requested from the server on first read and cached in the field.
                    // An error result falls back to "en". The setter ignores null or empty values,
                    // so after a successful lookup the cached code stays in place.
                    Item languageRequest = InnovatorInstance.newItem("Method", "tp_GetDefaultLanguageCode");

                    languageRequest = languageRequest.apply();

                    // If the method succeeds but returns an empty result, the field stays empty,
                    // and the next read sends the request again.
                    _defaultLanguageCode = languageRequest.isError() ? "en" : languageRequest.getResult();
                }
                return _defaultLanguageCode;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _defaultLanguageCode = value;
                }
            }
        }

        /// <summary>
        /// Is object correctly initialized.
        /// </summary>
        [DefaultValue(false)]
        public bool IsInitialized { get; }

        /// <summary>
        /// Id of instance of <see cref="XmlSchema"/>.
        /// </summary>
        public string SchemaId { get; }

        /// <summary>
        /// IOM innovator instance <see cref="IOM.Innovator"/>
        /// </summary>
        public IOM.Innovator InnovatorInstance { get; }

        /// <summary>
        /// Helper instance based on obtained <see cref="XmlSchema"/>.
        /// <see cref="XmlSchemaValidatorHelper"/>
        /// </summary>
        public XmlSchemaValidatorHelper ValidationHelper { get; private set; }

        /// <summary>
        /// Describes exact locale which will be forcibly applied to content generation.
        /// </summary>
        protected internal SchemaElementExecutionContext ExecutionContext { get; }

        /// <summary>
        /// Capability of obtain user-defined generated content
        /// </summary>
        public bool CustomContentEnabled
        {
            get { return _customContentEnabled; }
            set
            {
                // Generators are loaded from the server only the first time the flag is set to
                // true. Turning it off and on again reuses the cache, so later schema changes are
                // not picked up.
                if (value && !_customContentInitialized)
                {
                    LoadCustomGenerators();
                    _customContentInitialized = true;
                }
                _customContentEnabled = value;
            }
        }


        #endregion

        #region Methods

        #region Constructors

        /// <summary>
        /// Initialize a new instance of class <see cref="SchemaElementFactoryBase"/>. Uses default context.
        /// <see cref="SchemaElementExecutionContext"/>
        /// </summary>
        /// <param name="innovatorInstance">IOM innovator instance.</param>
        /// <param name="schemaId">Schema id.</param>
        public SchemaElementFactoryBase(IOM.Innovator innovatorInstance, string schemaId) : this (innovatorInstance, schemaId, null)
        {
        }

        /// <summary>
        /// Initialize a new instance of class <see cref="SchemaElementFactoryBase"/>.
        /// </summary>
        /// <param name="innovatorInstance">IOM innovator instance.</param>
        /// <param name="schemaId">Schema id.</param>
        /// <param name="executionContext">User-defined additional content generation parameters.
        /// <see cref="SchemaElementExecutionContext"/>
        /// </param>
        public SchemaElementFactoryBase(IOM.Innovator innovatorInstance, string schemaId, SchemaElementExecutionContext executionContext)
        {
            // A null context is replaced with one built from an empty string, so later code can
            // read ExecutionContext without a null check.
            ExecutionContext = executionContext ?? new SchemaElementExecutionContext(string.Empty);

            // The Innovator instance, the document and the schema id must be set before
            // InitializeValidationHelper, because it queries the server and fills the namespaces
            // from them. IsInitialized is set only if that call returns without throwing.
            if (innovatorInstance != null && !string.IsNullOrEmpty(schemaId))
            {
                InnovatorInstance = innovatorInstance;
                _originDocument = new XmlDocument();
                SchemaId = schemaId;

                InitializeValidationHelper(schemaId);
                IsInitialized = true;
            }
            else
            {
                // When both arguments are missing, the exception names innovatorInstance.
                if (innovatorInstance == null)
                {
                    throw new ArgumentNullException(nameof(innovatorInstance));
                }

                throw new ArgumentNullException(nameof(schemaId), "Schema id can't be null");
            }
        }

        /// <summary>
        /// Initialize a new instance of class <see cref="SchemaElementFactoryBase"/>. Uses default context.
        /// <see cref="SchemaElementExecutionContext"/>
        /// </summary>
        /// <param name="serverConnection">IOM server connection instance.</param>
        /// <param name="schemaId">Schema id.</param>
        public SchemaElementFactoryBase(IOM.IServerConnection serverConnection, string schemaId) : this(serverConnection, schemaId, null)
        {
        }

        /// <summary>
        /// Initialize a new instance of class <see cref="SchemaElementFactoryBase"/>.
        /// </summary>
        /// <param name="serverConnection">IOM server connection instance.</param>
        /// <param name="schemaId">Schema id.</param>
        /// <param name="executionContext">User-defined additional content generation parameters.
        /// <see cref="SchemaElementExecutionContext"/>
        /// </param>
        public SchemaElementFactoryBase(IOM.IServerConnection serverConnection, string schemaId, SchemaElementExecutionContext executionContext)
            : this(new IOM.Innovator(serverConnection), schemaId, executionContext)
        {
        }

        #endregion

        #region Content generators management methods

        /// <summary>
        /// Loads user-defined content generators from schema's definition.
        /// </summary>
        protected virtual void LoadCustomGenerators()
        {
            if (!string.IsNullOrEmpty(SchemaId))
            {
                // All tp_XmlSchemaElement rows of this schema are read in one request. A request
                // error leaves the cache empty without throwing.
                Item elementsRequest = InnovatorInstance.newItem("tp_XmlSchemaElement", "get");

                elementsRequest.setProperty("source_id", SchemaId);
                elementsRequest = elementsRequest.apply();

                if (!elementsRequest.isError())
                {
                    int itemCount = elementsRequest.getItemCount();

                    for (int i = 0; i < itemCount; i++)
                    {
                        Item currentItem = elementsRequest.getItemByIndex(i);
                        string schemaElementName = currentItem.getProperty("name");
                        Item generatorItem = currentItem.getPropertyItem("content_generator");
                        // Only the exact string "1" marks a generator as dynamic. Any other value,
                        // including an empty one, counts as static.
                        bool isContentDynamic = currentItem.getProperty("is_content_dynamic") == "1";
                        string generatorParameters = currentItem.getProperty("generator_parameters");

                        // Rows without a content_generator item are skipped, so a missing element
                        // name means no custom content.
                        if (generatorItem != null)
                        {
                            // Several generators can be registered for one element name. They are
                            // kept in server result order, which is also the order in which
                            // GenerateCustomContent runs them.
                            if (!CustomGeneratorsCache.TryGetValue(schemaElementName,
                                out List<ContentGeneratorControllerBase> controllersList))
                            {
                                controllersList = new List<ContentGeneratorControllerBase>();
                                CustomGeneratorsCache[schemaElementName] = controllersList;
                            }

                            controllersList.Add(new ContentGeneratorControllerBase(
                                this,
                                generatorItem.getID(),
                                schemaElementName,
                                isContentDynamic,
                                generatorParameters)
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates inner content for each <see cref="DocumentSchemaElement"/>. Uses default generators.
        /// </summary>
        /// <param name="targetElement">Target element which children require the content.</param>
        public void GenerateBaseContent(DocumentSchemaElement targetElement)
        {
            if (targetElement != null)
            {
                // One BaseContentGenerator is created for each distinct schema type and then
                // reused. Each new one is built only from this factory, so the generators for
                // different types do not differ.
                if (!BaseGeneratorsCache.TryGetValue(targetElement.SchemaType, out ContentGenerator generator))
                {
                    generator = new BaseContentGenerator(this);

                    BaseGeneratorsCache[targetElement.SchemaType] = generator;
                }


                generator.GenerateContent(targetElement, ExecutionContext);
            }
        }

        /// <summary>
        /// Define is any of custom generator have dynamic content.
        /// </summary>
        /// <param name="targetNode">Target element for checking.</param>
        /// <returns>Is any of custom generator have dynamic content for this element.</returns>
        public bool IsDynamicGeneratorExists(DocumentSchemaNode targetNode)
        {
            return (targetNode != null) && IsDynamicGeneratorExists(targetNode.NodeName);
        }

        /// <summary>
        /// Define is any of custom generator have dynamic content.
        /// </summary>
        /// <param name="elementName">Name of target element for checking.</param>
        /// <returns>Is any of custom generator have dynamic content for this element name.</returns>
        public bool IsDynamicGeneratorExists(string elementName)
        {
            if (!string.IsNullOrEmpty(elementName)
                && CustomGeneratorsCache.TryGetValue(elementName, out List<ContentGeneratorControllerBase> controllersList))
            {
                foreach (var generatorController in controllersList)
                {
                    if (generatorController.IsDynamic)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Generates inner content for each <see cref="DocumentSchemaElement"/>. Uses user-defined generators
        /// (runs previously <see cref="GenerateBaseContent"/>).
        /// </summary>
        /// <param name="targetElement">Target element which children require the content.</param>
        public void GenerateCustomContent(DocumentSchemaElement targetElement)
        {
            if (targetElement != null)
            {
                // When custom content is disabled this method does nothing, and it does not fall
                // back to base content.
                if (_customContentEnabled)
                {
                    string elementName = targetElement.NodeName;

                    if (CustomGeneratorsCache.ContainsKey(elementName)
                    )
                    {
                        foreach (var controller in CustomGeneratorsCache[elementName])
                        {
                            controller.GenerateContent(targetElement, ExecutionContext);
                        }
                    }
                }
            }
        }
        #endregion

        #region Element creation and parsing
        
        /// <summary>
        /// Create instance of <see cref="DocumentSchemaNode"/> based on existing origin node.
        /// </summary>
        /// <param name="originNode">XmlNode that will be wrapped into schema element.
        /// <see cref="DocumentSchemaNode.Origin"/>
        /// </param>
        /// <returns>New instance.</returns>
        public DocumentSchemaNode ParseElement(XmlNode originNode)
        {
            return CreateElement(originNode);
        }

        /// <summary>
        /// Create instance of <see cref="DocumentSchemaNode"/> based on String style XML element.
        /// </summary>
        /// <param name="xmlContent">XML node in string for that will be wrapped into schema element.
        /// <see cref="DocumentSchemaNode.Origin"/>
        /// </param> 
        /// <returns>New instance.</returns>
        public DocumentSchemaNode ParseElement(string xmlContent)
        {
            XmlNode content = StringToXmlNode(xmlContent);
            
            return ParseElement(content);
        }

        /// <summary>
        /// Create instance of <see cref="DocumentSchemaNode"/> based on existing origin node.
        /// New element inner content generated automatically.
        /// </summary>
        /// <param name="originNode">XmlNode that will be wrapped into schema element.
        /// <see cref="DocumentSchemaNode.Origin"/>
        /// </param>
        /// <returns>New instance.</returns>
        public DocumentSchemaNode NewElement(XmlNode originNode)
        {
            // A non-element origin, or a null one, makes this null. Both generate calls ignore
            // null, so null is returned.
            DocumentSchemaElement importedelement = CreateElement(originNode) as DocumentSchemaElement;

            // Custom and base generation exclude each other. An element with any registered custom
            // generator gets only custom content. If custom content is disabled, that element gets
            // no content at all.
            if (IsCustomGeneratorExists(importedelement))
            {
                GenerateCustomContent(importedelement);
            }
            else
            {
                GenerateBaseContent(importedelement);
            }

            return importedelement;
        }

        /// <summary>
        /// Create new element by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name for creation.</param>
        /// <returns>Instance of <see cref="DocumentSchemaNode"/>.</returns>
        public DocumentSchemaNode NewElement(string elementName)
        {
            // A name the schema does not contain gives a null origin, so the result is null and no
            // exception is thrown.
            return NewElement(ConstructElementOrigin(elementName));
        }

        #region Creation of elements methods

        /// <summary>
        /// Create new element of Block type. <see cref="SchemaNodeDataTypes.Block"/>
        /// </summary>
        /// <returns>Instance of <see cref="BlockDocumentElement"/>.</returns>
        public DocumentSchemaNode NewBlock() 
        {
            // When no type is given, the first schema element of the type, in the helper's order,
            // is used.
            var blocks = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Block);

            if (blocks.Count > 0)
            {
                string blockName = ValidationHelper.GetXmlSchemaElementName(blocks[0]);
                return NewBlock(blockName, string.Empty);
            }

            throw new InvalidProgramException("Current schema doesn't support this element type.");
        }

        /// <summary>
        /// Create new element of Block type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <returns>Instance of <see cref="BlockDocumentElement"/>.</returns>
        public DocumentSchemaNode NewBlock(string elementName)
        {
            return NewBlock(elementName, string.Empty);
        }

        /// <summary>
        /// Create new element of Block type by name. Block will referenced to external content by blockId.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="externalBlockId">Id of Block that will be used for reference.</param>
        /// <returns>Instance of <see cref="BlockDocumentElement"/>.</returns>
        public DocumentSchemaNode NewBlock(string elementName, string externalBlockId)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            // The type check is a flag test, so a name whose schema type carries Block among other
            // flags is accepted.
            if ((elementType & SchemaNodeDataTypes.Block) != SchemaNodeDataTypes.None)
            {
                // An unknown element name yields a Block type of None and throws above, so the
                // origin passed here is not null.
                return new BlockDocumentElement(this, ConstructElementOrigin(elementName), externalBlockId);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""Block"" type.");
        }

        /// <summary>
        /// Create new element of Table type. <see cref="SchemaNodeDataTypes.Table"/>
        /// </summary>
        /// <returns>Instance of <see cref="TableDocumentElement"/></returns>
        public DocumentSchemaNode NewTable()
        {
            var tables = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Table);

            if (tables.Count > 0)
            {
                string tableName = ValidationHelper.GetXmlSchemaElementName(tables[0]);
                return NewTable(tableName);
            }

            throw new InvalidProgramException("Current schema doesn't support this element type.");
        }

        /// <summary>
        /// Create new element of Table type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <returns>Instance of <see cref="TableDocumentElement"/></returns>
        public DocumentSchemaNode NewTable(string elementName)
        {
            // With zero rows and zero cells, the table is created without initial rows or cells.
            return NewTable(elementName, 0, 0);
        }

        /// <summary>
        /// Create new element of Table type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="rowCount">Initial count of TableRows that will be generated.</param>
        /// <param name="cellCount">Initial count of TableCells that will be generated for each TableRow.</param>
        /// <returns>Instance of <see cref="TableDocumentElement"/></returns>
        public DocumentSchemaNode NewTable(string elementName, int rowCount, int cellCount)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            if ((elementType & SchemaNodeDataTypes.Table) != SchemaNodeDataTypes.None)
            {
                return new TableDocumentElement(this, ConstructElementOrigin(elementName), rowCount, cellCount);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""Table"" type.");

        }

        /// <summary>
        /// Create new element of List type. <see cref="SchemaNodeDataTypes.List"/>
        /// </summary>
        /// <returns>Instance of <see cref="ListDocumentElement"/></returns>
        public DocumentSchemaNode NewList()
        {
            var lists = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.List);

            if (lists.Count > 0)
            {
                string listName = ValidationHelper.GetXmlSchemaElementName(lists[0]);
                return NewList(listName);
            }

            throw new InvalidProgramException("Current schema doesn't support this element type.");
        }

        /// <summary>
        /// Create new element of List type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <returns>Instance of <see cref="ListDocumentElement"/></returns>
        public DocumentSchemaNode NewList(string elementName)
        {
            return NewList(elementName, 0);
        }

        /// <summary>
        /// Create new element of List type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="itemCount">Initial count of ListItems that will be generated.</param>
        /// <returns>Instance of <see cref="ListDocumentElement"/></returns>
        public DocumentSchemaNode NewList(string elementName, int itemCount)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            if ((elementType & SchemaNodeDataTypes.List) != SchemaNodeDataTypes.None)
            {
                return new ListDocumentElement(this, ConstructElementOrigin(elementName), itemCount);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""List"" type.");
        }

        /// <summary>
        /// Create new element of Paragraph/Text type. <see cref="SchemaNodeDataTypes.Text"/>
        /// </summary>
        /// <returns>Instance of <see cref="TextDocumentElement"/></returns>
        public DocumentSchemaNode NewText()
        {
            var paragraphs = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.Text);

            if (paragraphs.Count > 0)
            {
                string paragraphName = ValidationHelper.GetXmlSchemaElementName(paragraphs[0]);
                return NewText(paragraphName);
            }

            throw new InvalidProgramException("Current schema doesn't support this element type.");
        }

        /// <summary>
        /// Create new element of Paragraph/Text type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <returns>Instance of <see cref="TextDocumentElement"/></returns>
        public DocumentSchemaNode NewText(string elementName)
        {
            return NewText(elementName, string.Empty);
        }

        /// <summary>
        /// Create new element of Paragraph/Text type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="initialText">Initial text content.</param>
        /// <returns>Instance of <see cref="TextDocumentElement"/></returns>
        public DocumentSchemaNode NewText(string elementName, string initialText)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            if ((elementType & SchemaNodeDataTypes.Text) != SchemaNodeDataTypes.None)
            {
                return new TextDocumentElement(this, ConstructElementOrigin(elementName), initialText);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""Text"" type.");
        }

        /// <summary>
        /// Create new element of Emph type. <see cref="SchemaNodeDataTypes.String"/>
        /// </summary>
        /// <param name="emphType">Type of reference emph.<see cref="EmphTypes"/></param>
        /// <returns>Instance of <see cref="StringDocumentElement"/></returns>
        public DocumentSchemaNode NewEmph(EmphTypes emphType = EmphTypes.Text)
        {
            var emphElements = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.String);
            // Unlike the other overloads, this one does not check the count. A schema without a
            // String element throws ArgumentOutOfRangeException here.
            string emphElementName = ValidationHelper.GetXmlSchemaElementName(emphElements[0]);

            return NewEmph(emphElementName, emphType);
        }

        /// <summary>
        /// Create new element of Emph type by name. <see cref="SchemaNodeDataTypes.String"/>
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="emphType">Type of reference emph.<see cref="EmphTypes"/></param>
        /// <returns>Instance of <see cref="StringDocumentElement"/></returns>
        public DocumentSchemaNode NewEmph(string elementName, EmphTypes emphType = EmphTypes.Text)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            if ((elementType & SchemaNodeDataTypes.String) != SchemaNodeDataTypes.None)
            {
                var origin = ConstructElementOrigin(elementName) as XmlElement;

                // The emph type is stored lower-cased as an attribute. CreateElement compares it
                // with the literal "element" to choose the subclass on re-parsing, so that value
                // must stay lower-case.
                origin.SetAttribute("emphtype", emphType.ToString().ToLowerInvariant());

                if (emphType == EmphTypes.Element)
                {
                    return new ElementStringDocumentElement(this, origin);
                }

                return new StringDocumentElement(this, origin);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""String"" type.");
        }

        /// <summary>
        /// Create new element of ItemProperty type. <see cref="SchemaNodeDataTypes.ItemProperty"/>
        /// </summary>
        /// <returns>Instance of <see cref="ItemPropertyDocumentElement"/></returns>
        public DocumentSchemaNode NewItemProperty()
        {
            var blocks = ValidationHelper.GetSchemaElementsByType(SchemaNodeDataTypes.ItemProperty);

            if (blocks.Count > 0)
            {
                string blockName = ValidationHelper.GetXmlSchemaElementName(blocks[0]);
                return NewItemProperty(blockName);
            }

            throw new InvalidProgramException("Current schema doesn't support this element type.");
        }

        /// <summary>
        /// Create new element of ItemProperty type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns>Instance of <see cref="ItemPropertyDocumentElement"/></returns>
        public DocumentSchemaNode NewItemProperty(string elementName, string propertyName)
        {
            SchemaNodeDataTypes elementType = ValidationHelper.GetXmlSchemaTypeByNodeName(elementName);

            if ((elementType & SchemaNodeDataTypes.ItemProperty) != SchemaNodeDataTypes.None)
            {
                return new ItemPropertyDocumentElement(this, ConstructElementOrigin(elementName), propertyName);
            }

            throw new InvalidProgramException(@"This element name doesn't correspond to ""ItemProperty"" type.");
        }

        /// <summary>
        /// Create new element of ItemProperty type by name. Allowed only for valid names of <see cref="SchemaNodeDataTypes"/> type.
        /// </summary>
        /// <param name="elementName">Node name.</param>
        /// <returns>Instance of <see cref="ItemPropertyDocumentElement"/></returns>
        public DocumentSchemaNode NewItemProperty(string elementName)
        {
            return NewItemProperty(elementName, string.Empty);
        }

        #endregion

        /// <summary>
        /// Internal method for creating <see cref="DocumentSchemaNode"/> instances.
        /// </summary>
        /// <param name="originNode">Node for wrapping.</param>
        /// <returns>Instance of Document element.</returns>
        protected DocumentSchemaNode CreateElement(XmlNode originNode)
        {
            if (originNode == null)
            {
                return null;
            }

            DocumentSchemaNode returnNode = null;

            if (originNode.NodeType == XmlNodeType.Element )
            {
                // The type is looked up by qualified name through a cache. That cache throws if
                // Name were null, but element names are never null.
                SchemaNodeDataTypes elementType = GetElementTypeByNodeName(originNode.Name);

                // Nodes from another document are imported, a deep copy, so the wrapper's Origin
                // belongs to the factory document. Changes to the caller's node after this point
                // are not seen.
                if (originNode.OwnerDocument != _originDocument)
                {
                    originNode = _originDocument.ImportNode(originNode, true);
                }

                // The checks run in a fixed priority order. A type with several flags becomes the
                // first match, so for example Block wins over Table. Reordering these branches
                // changes which wrapper is created.
                if ((elementType & SchemaNodeDataTypes.Block) != SchemaNodeDataTypes.None)
                {
                    returnNode = new BlockDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.Table) != SchemaNodeDataTypes.None)
                {
                    returnNode = new TableDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.TableRow) != SchemaNodeDataTypes.None)
                {
                    returnNode = new TableRowDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.TableCell) != SchemaNodeDataTypes.None)
                {
                    returnNode = new TableCellDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.Image) != SchemaNodeDataTypes.None)
                {
                    returnNode = new ImageDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.Item) != SchemaNodeDataTypes.None)
                {
                    returnNode = new ItemDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.List) != SchemaNodeDataTypes.None)
                {
                    returnNode = new ListDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.ListItem) != SchemaNodeDataTypes.None)
                {
                    returnNode = new ListItemDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.Text) != SchemaNodeDataTypes.None)
                {
                    returnNode = new TextDocumentElement(this, originNode);
                }
                else if ((elementType & SchemaNodeDataTypes.String) != SchemaNodeDataTypes.None)
                {
                    // String elements turn into ElementStringDocumentElement only when emphtype is
                    // exactly "element". A missing attribute gives an empty string and a plain
                    // StringDocumentElement.
                    if ((originNode as XmlElement).GetAttribute("emphtype") == "element")
                    {
                        returnNode = new ElementStringDocumentElement(this, originNode);
                    }
                    else
                    {
                        returnNode = new StringDocumentElement(this, originNode);
                    }
                }
                else if ((elementType & SchemaNodeDataTypes.ItemProperty) != SchemaNodeDataTypes.None)
                {
                    returnNode = new ItemPropertyDocumentElement(this, originNode);
                }
                else
                {
                    // Types that match no flag, including None, get the generic element wrapper.
                    returnNode = new DocumentSchemaElement(this, originNode);
                }
            }
            else if (originNode.NodeType == XmlNodeType.Text)
            {
                // Other node types, such as comments, CDATA or whitespace, give null.
                if (originNode.OwnerDocument != _originDocument)
                {
                    originNode = _originDocument.ImportNode(originNode, true);
                }

                returnNode = CreateTextNode(originNode);
            }

            return returnNode;
        }

        /// <summary>
        /// Create text type <see cref="DocumentSchemaNode"/> instance.
        /// </summary>
        /// <returns>Instance of schema node with text content.</returns>
        public DocumentSchemaNode CreateTextNode()
        {
            return CreateTextNode(null);
        }


        /// <summary>
        /// Create text type <see cref="DocumentSchemaNode"/> instance based on existing origin node.
        /// </summary>
        /// <returns>Instance of schema node with text content.</returns>
        public DocumentSchemaNode CreateTextNode(XmlNode originNode)
        {
            // A null or non-text node is replaced by a new empty text node in the factory's
            // document. A text node from another document is used as it is, without importing.
            originNode = ((originNode != null) && originNode.NodeType == XmlNodeType.Text) 
                ? originNode
                : _originDocument.CreateTextNode(string.Empty);

            return new DocumentTextNode(this, originNode);
        }

        /// <summary>
        /// Returns <see cref="SchemaNodeDataTypes"/> by name from schema.
        /// </summary>
        /// <param name="nodeName">Node name.</param>
        /// <returns>Value of <see cref="SchemaNodeDataTypes"/></returns>
        public SchemaNodeDataTypes GetElementTypeByNodeName(string nodeName)
        {
            // Schema types are cached per name for the factory's lifetime. A null name throws
            // ArgumentNullException from the dictionary.
            if (!TypesCache.ContainsKey(nodeName))
            {
                TypesCache[nodeName] = ValidationHelper.GetXmlSchemaTypeByNodeName(nodeName);
            }

            return TypesCache[nodeName];
        }

        /// <summary>
        /// Gets names of child that available for insertion into current node.
        /// </summary>
        /// <param name="targetElement">Node for checking.</param>
        /// <returns>Due to empirically defined feature Aras inserting node always itself into XmlDocument
        /// all underlying nodes will be inserted too. Better to detach target element.</returns>
        public string[] GetExpectedChildNames(DocumentSchemaElement targetElement)
        {
            if (targetElement == null)
            {
                // The wrapper overloads return null for a null target. The XmlNode overload with a
                // type throws instead.
                return null;
            }

            return GetExpectedChildNames(targetElement.Origin, SchemaNodeDataTypes.None);
        }

        /// <summary>
        /// Gets names of child that available for insertion into current node by type.
        /// </summary>
        /// <param name="targetElement">Node for checking.</param>
        /// <param name="schemaType"><see cref="SchemaNodeDataTypes"/> Child type for filtration.</param>
        /// <returns>Due to empirically defined feature Aras inserting node always itself into XmlDocument
        /// all underlying nodes will be inserted too. Better to detach target element. 
        /// </returns>
        public string[] GetExpectedChildNames(DocumentSchemaElement targetElement, SchemaNodeDataTypes schemaType)
        {
            if (targetElement == null)
            {
                return null;
            }

            return GetExpectedChildNames(targetElement.Origin, schemaType);
        }

        /// <summary>
        /// Gets names of child that available for insertion into current node.
        /// </summary>
        /// <param name="targetNode">Origin node for checking.</param>
        /// <returns>Due to empirically defined feature Aras inserting node always itself into XmlDocument
        /// all underlying nodes will be inserted too. Better to detach target element. 
        /// </returns>
        public string[] GetExpectedChildNames(XmlNode targetNode)
        {
            if (targetNode == null)
            {
                return null;
            }

            return GetExpectedChildNames(targetNode, SchemaNodeDataTypes.None);
        }

        /// <summary>
        /// Gets names of child that available for insertion into current node by type.
        /// </summary>
        /// <param name="targetNode">Origin node for checking.</param>
        /// <param name="schemaType"><see cref="SchemaNodeDataTypes"/> Child type for filtration.</param>
        /// <returns>Due to empirically defined feature Aras inserting node always itself into XmlDocument
        /// all underlying nodes will be inserted too. Better to detach target element. 
        /// </returns>
        public string[] GetExpectedChildNames(XmlNode targetNode, SchemaNodeDataTypes schemaType)
        {
            if (targetNode == null)
            {
                throw new ArgumentNullException(nameof(targetNode));
            }

            var elements = ValidationHelper.GetInsertElements(targetNode);

            List<string> resultList = new List<string>();

            foreach (XmlSchemaElement element in elements)
            {
                // With None there is no filter. Otherwise an element is kept only when its type
                // has all flags of schemaType, because HasFlag tests the full bit pattern.
                if (schemaType != SchemaNodeDataTypes.None)
                {
                    var testSchemaElemntType = ValidationHelper.GetXmlSchemaTypeByNodeName(element.QualifiedName);

                    if (testSchemaElemntType.HasFlag(schemaType))
                    {
                        resultList.Add(ValidationHelper.GetXmlSchemaElementName(element));
                    }
                }
                else
                {
                    resultList.Add(ValidationHelper.GetXmlSchemaElementName(element));
                }
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Creates <see cref="XmlNode"/> for block reference if it wasn't in cache.
        /// </summary>
        /// <param name="referenceBlockId">Block Id for external block reference.</param>
        /// <returns>Instance of <see cref="XmlNode"/> containing block reference.</returns>
        public XmlNode GetExternalBlockReferenceNode(string referenceBlockId)
        {
            XmlNode referenceNode = null;

            if (!string.IsNullOrEmpty(referenceBlockId))
            {
                // The reference cache is searched by its blockId attribute, not by ref-id, so a
                // block already loaded under any ref-id is reused.
                referenceNode = GetReferenceNodeByAttribute("blockId", referenceBlockId);

                if (referenceNode == null)
                {
                    // The item type and method come from the execution context. The block is
                    // requested in the default language and by external reference.
                    Item externalBlock = InnovatorInstance.newItem(
                                            ExecutionContext.DocumentItemType,
                                            ExecutionContext.ContentBuilderMethod
                                         );

                    externalBlock.setID(referenceBlockId);
                    externalBlock.setAttribute("language", DefaultLanguageCode);
                    externalBlock.setAttribute("by-reference", "external");

                    externalBlock = externalBlock.apply();

                    if (!externalBlock.isError())
                    {
                        XmlDocument extBlockDocument = new XmlDocument();
                        // A result that is not well-formed XML throws XmlException to the caller.
                        extBlockDocument.LoadXml(externalBlock.getResult());

                        XmlNodeList references = extBlockDocument.DocumentElement?
                            .SelectNodes("aras:references/*[@ref-id]", ValidationHelper.XmlNamespaceManager);

                        // After the load, all references in the response are cached, not only the
                        // requested block. The lookup by blockId is then repeated, and it can
                        // still give null if none of them matches.
                        if (references != null)
                        {
                            foreach (XmlElement reference in references)
                            {
                                AddReference(reference);
                            }

                            referenceNode = GetReferenceNodeByAttribute("blockId", referenceBlockId);
                        }
                    }
                    else
                    {
                        // A server error throws ArgumentException with the server message. An
                        // empty or null id just returns null.
                        throw new ArgumentException(externalBlock.getErrorString());
                    }
                }
            }

            return referenceNode;
        }

        /// <summary>
        /// Gets reference from <see cref="XmlElement"/> via ref-id attribute.
        /// </summary>
        /// <param name="referenceId">Content of the ref-id attribute.</param>
        /// <returns>Node with reference.</returns>
        public XmlNode GetReferenceNodeById(string referenceId)
        {
            if (!string.IsNullOrEmpty(referenceId) && ReferencesCache.ContainsKey(referenceId))
            {
                return ReferencesCache[referenceId];
            }

            return null;
        }

        /// <summary>
        /// Gets reference from <see cref="XmlElement"/> via selected attribute.
        /// </summary>
        /// <param name="attributeName">Name of attribute.</param>
        /// <param name="attributeValue">Value of attribute.</param>
        /// <returns>Node with reference.</returns>
        public XmlNode GetReferenceNodeByAttribute(string attributeName, string attributeValue)
        {
            if (!string.IsNullOrEmpty(attributeName))
            {
                foreach (XmlNode referenceNode in ReferencesCache.Values)
                {
                    // Attributes is null for non-element nodes. The null-conditional check makes
                    // such nodes count as not matching.
                    XmlAttribute sourceAttribute = referenceNode.Attributes?[attributeName];

                    // The first node in dictionary order wins, so duplicate attribute values are
                    // resolved arbitrarily.
                    if(sourceAttribute != null && sourceAttribute.Value == attributeValue)
                    {
                        return referenceNode;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets stored dynamic content from <see cref="XmlElement"/> via XmlSchemaElement name.
        /// </summary>
        /// <param name="schemaNode">Node with dynamic content.</param>
        /// <returns>Instance of <see cref="XmlNode"/> with dynamic content.</returns>
        public XmlNode GetDynamicContent(DocumentSchemaNode schemaNode)
        {
            DocumentSchemaElement element = schemaNode as DocumentSchemaElement;
            XmlNode returnNode = null;

            if (element != null && element.ContentType == ElementContentType.Dynamic)
            {
                string uid = element.GetAttribute("aras:id");
                
                // The dynamic content is produced once for each aras:id and reused on later calls.
                // The clone is cached before generation runs, so a nested request for the same id
                // gets the cached node instead of recursing again.
                if (!DynamicContentCache.TryGetValue(uid, out returnNode))
                {
                    // The generators work on a clone so the element's own origin is not changed.
                    // Only the cached copy receives the generated children.
                    returnNode = element.Origin.Clone();
                    DynamicContentCache.Add(uid, returnNode);

                    // ParseElement imports the clone only when it belongs to another document. A
                    // clone of a node in this document stays with it, so the cached node and the
                    // generated content are the same object.
                    DocumentSchemaElement generatedContent = ParseElement(returnNode) as DocumentSchemaElement;
                    GenerateCustomContent(generatedContent);
                }
            }

            return returnNode;
        }

        /// <summary>
        /// Return type of content which is stored for current element.
        /// </summary>
        /// <param name="schemaNode">Checked element.</param>
        /// <returns>Value of <see cref="ElementContentType"/> type.</returns>
        public virtual ElementContentType GetElementContentType(DocumentSchemaNode schemaNode)
        {
            // The result is Common with no custom generator, Dynamic if any registered generator
            // is dynamic, and otherwise Static.
            if (IsCustomGeneratorExists(schemaNode))
            {
                return IsDynamicGeneratorExists(schemaNode)
                    ? ElementContentType.Dynamic
                    : ElementContentType.Static;
            }

            return ElementContentType.Common;
        }

        /// <summary>
        /// Creates new instance of reference node with random reference ID.
        /// </summary>
        /// <param name="schemaType"><see cref="SchemaNodeDataTypes"/> Child type for filtration.</param>
        /// <returns>Instance of <see cref="XmlNode"/> reference node.</returns>
        public XmlNode CreateNewReferenceNode(SchemaNodeDataTypes schemaType)
        {
            return CreateNewReferenceNode(schemaType, DocumentationUtilities.NewGuid());
        }

        /// <summary>
        /// Creates new instance of reference node with specified reference ID.
        /// </summary>
        /// <param name="schemaType"><see cref="SchemaNodeDataTypes"/> Child type for filtration.</param>
        /// <param name="referenceId">Value of reference ID.</param>
        /// <returns>Instance of <see cref="XmlNode"/> reference node.</returns>
        public XmlNode CreateNewReferenceNode(SchemaNodeDataTypes schemaType, string referenceId)
        {
            XmlNode newNode = null;
            string nodeName = GetElementReferenceNodeName(schemaType);

            // Types that have no reference wrapper name return null, and nothing is cached.
            if (!string.IsNullOrEmpty(nodeName))
            {
                var newWrapper = (XmlElement)ConstructElementOrigin(nodeName);

                newWrapper.SetAttribute("ref-id", referenceId);
                // The reference properties start as an empty JSON object.
                newWrapper.SetAttribute("referenceProperties", "{}");

                // A ref-id that is already cached is not replaced. The new node is returned but is
                // not in the cache, and lookups return the older node.
                AddReference(newWrapper);

                newNode = newWrapper;
            }

            return newNode;
        }

        /// <summary>
        /// Gets allowed element reference node name for specified schema element type.
        /// </summary>
        /// <param name="schemaType">Schema element type.<see cref="SchemaNodeDataTypes"/></param>
        /// <returns>Name of reference node for current data type.</returns>
        public static string GetElementReferenceNodeName(SchemaNodeDataTypes schemaType)
        {
            // Flags are checked in priority order, and the first match wins. For example, a type
            // with both Block and String maps to aras:block.
            if ((schemaType & SchemaNodeDataTypes.Block) != SchemaNodeDataTypes.None)
            {
                return "aras:block";
            }
            
            if ((schemaType & SchemaNodeDataTypes.Image) != SchemaNodeDataTypes.None)
            {
                return "aras:image";
            }
            
            if ((schemaType & SchemaNodeDataTypes.Item) != SchemaNodeDataTypes.None)
            {
                return "aras:item";
            }
            
            if ((schemaType & SchemaNodeDataTypes.String) != SchemaNodeDataTypes.None)
            {
                return "aras:link";
            }

            return string.Empty;
        }

        /// <summary>
        /// Constructs element name with namespace prefix and tests with schema it on existens. 
        /// </summary>
        /// <param name="elementName">Element name.</param>
        /// <returns>Instance of <see cref="XmlElement"/> with corresponding for schema nsmespace.</returns>
        public XmlNode ConstructElementOrigin(string elementName)
        {
            // Only names the schema contains are built. Anything else gives null, and callers
            // receive null instead of an exception.
            if (!string.IsNullOrWhiteSpace(elementName) 
                && ValidationHelper.IsSchemaContains(elementName))
            {
                // The prefix is the text before the first colon, so "aras:block" becomes prefix
                // "aras" and local name "block".
                string namespacePrefix = elementName.Contains(":")
                                            ? elementName.Substring(0, elementName.IndexOf(":", StringComparison.Ordinal))
                                            : string.Empty;

                string nodeName = string.IsNullOrEmpty(namespacePrefix)
                                            ? elementName
                                            : elementName.Substring(
                                                elementName.IndexOf(":", StringComparison.Ordinal) + 1);

                // The prefix is resolved through the helper's namespace manager. A prefix it does
                // not know gives a null namespace URI.
                string elementNamespace = ValidationHelper.XmlNamespaceManager.LookupNamespace(namespacePrefix);

                return _originDocument.CreateElement(namespacePrefix, nodeName, elementNamespace);
            }

            return null;
        }

        /// <summary>
        /// Is user-defined generators exists for this element name.
        /// </summary>
        /// <param name="targetElement">Checked target element.</param>
        /// <returns>Does any generator exists.</returns>
        public bool IsCustomGeneratorExists(DocumentSchemaNode targetElement)
        {
            return targetElement != null && CustomGeneratorsCache.ContainsKey(targetElement.NodeName);
        }
        #endregion

        #region Xml-related optimized methods

        /// <summary>
        /// Sets up schema validator helper instance based on requested <see cref="XmlSchema"/> from Aras Innovator instance.
        /// </summary>
        /// <param name="schemaId">Id of schema</param>
        /// <see cref="XmlSchemaValidatorHelper"/>
        private void InitializeValidationHelper(string schemaId)
        {
            // The schema id is escaped before it goes into the AML attribute, so quotes or angle
            // brackets in the id cannot break the request.
            Item schemaRequest = InnovatorInstance.applyAML(
                $"<AML><Item type=\"tp_XmlSchema\" id=\"{SecurityElement.Escape(schemaId)}\"  action=\"get\"/></AML>");

            if (!schemaRequest.isError())
            {
                XmlSchema schema;
                XmlSchema arasTypes;

                using (StringReader schemaReader = new StringReader(schemaRequest.getProperty("content")))
                using (XmlReader xmlSchemaReader = XmlReader.Create(schemaReader))
                {
                    // The validation callback is empty, so schema warnings and errors found while
                    // reading are ignored. A document that is not well-formed still throws
                    // XmlException from the reader.
                    schema = XmlSchema.Read(xmlSchemaReader, (sender, args) => { });
                }

                // The bundled Aras types schema is loaded next to the stored schema. The helper
                // receives both, and the aras: elements used by export and parsing are resolved
                // from them.
                using (StringReader arasTypesReader = new StringReader(Properties.Resources.Aras))
                using (XmlReader xmlArasTypesReader = XmlReader.Create(arasTypesReader))
                {
                    arasTypes = XmlSchema.Read(xmlArasTypesReader, (sender, args) => { });
                }

                ValidationHelper = new XmlSchemaValidatorHelper(schema, arasTypes);

                // utilize the same namespace table which is used in validatorHelper
                var namespaces = ValidationHelper.XmlNamespaceManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

                // This manager is built on the document's name table with the helper's namespaces,
                // but it is a local and is not stored. All later XPath queries use
                // ValidationHelper.XmlNamespaceManager.
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(_originDocument.NameTable);

                foreach (var prefix in namespaces.Keys)
                {
                    namespaceManager.AddNamespace(prefix, namespaces[prefix]);
                }
            }
            else
            {
                // A failed schema request throws, so the constructor never finishes and no factory
                // exists without a ValidationHelper.
                throw new InvalidOperationException(schemaRequest.getErrorString());
            }

        }

        /// <summary>
        /// Constructs <see cref="XmlNode"/> it from string instance. Also provides XML namespaces support.
        /// </summary>
        /// <param name="nodeXml">XML node in string.</param>
        /// <returns>Instance of <see cref="XmlNode"/></returns>
        public XmlNode StringToXmlNode(string nodeXml)
        {
            StringBuilder localeXmlConstructer = new StringBuilder();

            var namespaces = ValidationHelper.XmlNamespaceManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

            // construct XML element with namespaces attached
            localeXmlConstructer
                .Append("<RootElement");

            foreach (string prefix in namespaces.Keys)
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    localeXmlConstructer
                        .Append(" xmlns:").Append(prefix);
                    localeXmlConstructer
                        .Append("=\"").Append(namespaces[prefix])
                        .Append('"');
                }
            }

            localeXmlConstructer
                .Append('>');

            localeXmlConstructer
                .Append(nodeXml)
                .Append("</RootElement>");

            try
            {
                XmlDocument tempDocument = new XmlDocument();

                tempDocument.LoadXml(localeXmlConstructer.ToString());

                // Only the first child of the wrapper is returned, so a string with several
                // sibling elements gives back just the first one. Text before the first element is
                // returned as a text node instead.
                return tempDocument.DocumentElement.FirstChild;
            }
            catch (XmlException)
            {
                // Malformed XML returns null instead of throwing. The null then flows into
                // ParseElement or AddReference, and both ignore it.
                return null;
            }
        }

        /// <summary>
        /// Exports instance as XML. Provides ability to store and transfer data beetwen instances.
        /// </summary>
        /// <param name="targetElement">Serializable element.</param>
        /// <returns>XML string data contained in this instance.</returns>
        public string ExportElementToXml(DocumentSchemaNode targetElement)
        {
            return ExportElementsToXml(new List<DocumentSchemaNode> { targetElement });
        }

        /// <summary>
        /// Exports instance as XML. Provides ability to store and transfer data beetwen instances.
        /// </summary>
        /// <param name="elementsList">Serializable elements.</param>
        /// <returns>XML string data contained in this instance.</returns>
        public string ExportElementsToXml(IList<DocumentSchemaNode> elementsList)
        {
            if (elementsList != null && elementsList.Count > 0)
            {
                // The root, content, references and generatedContent wrappers are created with
                // NewElement, so the base or custom generators run on each of them before the
                // exported elements are added.
                DocumentSchemaElement documentRootElement = (DocumentSchemaElement)NewElement("aras:document");
                DocumentSchemaElement content = (DocumentSchemaElement) NewElement("aras:content");
                DocumentSchemaElement references = (DocumentSchemaElement)NewElement("aras:references");
                DocumentSchemaElement dynamicContent = (DocumentSchemaElement)NewElement("aras:generatedContent");
                Dictionary<string, XmlNode> referenceDictionary = new Dictionary<string, XmlNode>();
                Dictionary<string, XmlNode> dynamicContentDictionary = new Dictionary<string, XmlNode>();

                documentRootElement.AddChild(content);
                documentRootElement.AddChild(references);
                documentRootElement.AddChild(dynamicContent);

                foreach (DocumentSchemaNode documentElement in elementsList)
                {
                    // AddChild is called on the caller's elements. The notes on
                    // GetExpectedChildNames say that inserting a node also moves everything under
                    // it, so the exported elements may end up attached to this content wrapper
                    // afterwards.
                    content.AddChild(documentElement);

                    // References are collected only for ids used inside the exported elements. An
                    // id used several times is written once, because the dictionary keys are
                    // unique.
                    SearchReferenceNodesRecursively(documentElement, referenceDictionary);
                    SearchGeneratedContentNodesRecursively(documentElement, dynamicContentDictionary);
                }

                foreach (var element in referenceDictionary.Values)
                {
                    // Clones are appended, so the cached reference nodes stay detached and can be
                    // reused by a later export.
                    references.Origin.AppendChild(element.Clone());
                }

                foreach (var element in dynamicContentDictionary.Values)
                {
                    dynamicContent.Origin.AppendChild(element.Clone());
                }

                return documentRootElement.Origin.OuterXml;
            }
            // A null or empty list gives an empty string, not an empty document.
            return string.Empty;
        }

        /// <summary>
        /// Adds ref-id node into cache.
        /// </summary>
        /// <param name="referenceXml">block, image, item, link node into XML string.</param>
        public void AddReference(string referenceXml)
        {
            AddReference(StringToXmlNode(referenceXml));
        }

        /// <summary>
        /// Adds ref-id node into cache.
        /// </summary>
        /// <param name="referenceNode">block, image, item, link node.</param>
        public void AddReference(XmlNode referenceNode)
        {
            if (referenceNode != null)
            {
                // The cast assumes an element. Any other non-null node type throws
                // InvalidCastException here.
                string referenceId = ((XmlElement)referenceNode).GetAttribute("ref-id");

                // The first node cached for a ref-id wins. Later nodes with the same id are
                // ignored, not merged. Nodes without a ref-id are dropped.
                if (!string.IsNullOrEmpty(referenceId)
                    && !ReferencesCache.ContainsKey(referenceId))
                {
                    // Nodes from another document are imported so that every cached reference
                    // belongs to the factory's document and can be appended to its elements.
                    if (referenceNode.OwnerDocument != _originDocument)
                    {
                        referenceNode = _originDocument.ImportNode(referenceNode, true);
                    }

                    ReferencesCache.Add(referenceId, referenceNode);
                }
            }
        }

        /// <summary>
        /// Adds GeneratedContent node into cache.
        /// </summary>
        /// <param name="contentNode">GeneratedContent node.</param>
        private void AddDynamicContentNode(XmlNode contentNode)
        {
            if (contentNode != null)
            {
                // The cache key is the aras:id attribute, read by its qualified name. Content
                // without it is never cached.
                string uid = ((XmlElement)contentNode).GetAttribute("aras:id");

                if (!string.IsNullOrEmpty(uid)
                    && !DynamicContentCache.ContainsKey(uid))
                {
                    if (contentNode.OwnerDocument != _originDocument)
                    {
                        contentNode = _originDocument.ImportNode(contentNode, true);
                    }

                    DynamicContentCache.Add(uid, contentNode);
                }
            }
        }

        /// <summary>
        /// Performs XML documents parsing and creating a root <see cref="DocumentSchemaElement"/>.
        /// </summary>
        /// <param name="targetDocument">Document with content.</param>
        /// <returns>Instance of <see cref="DocumentSchemaElement"/> describes children elements in this document.</returns>
        public DocumentSchemaNode ParseDocument(XmlDocument targetDocument)
        {
            if (targetDocument != null)
            {
                try
                {
                    // The parsed document replaces the contents of the factory's own document, so
                    // elements created earlier are left attached to the old tree. References and
                    // generated content are still read from the new tree, and they are only added
                    // when their id is not cached yet. An entry cached under the same id is kept,
                    // and the copy in this document is ignored.
                    _originDocument.LoadXml(targetDocument.OuterXml);

                    var docElement = _originDocument.DocumentElement;

                    if (docElement != null)
                    {
                        // parse references.
                        var referenceElements = docElement.SelectNodes("aras:references/*[@ref-id]", ValidationHelper.XmlNamespaceManager);

                        foreach (XmlElement element in referenceElements)
                        {
                            AddReference(element);
                        }

                        // parse dynamic content.
                        var dynamicCContentElements = docElement.SelectNodes("aras:generatedContent/*", ValidationHelper.XmlNamespaceManager);

                        foreach (XmlElement element in dynamicCContentElements)
                        {
                            AddDynamicContentNode(element);
                        }

                        var contentNode = docElement.SelectSingleNode("aras:content", ValidationHelper.XmlNamespaceManager);

                        // Only the first child of aras:content becomes the root element. Any
                        // further top-level children are not parsed. If the document has no
                        // aras:content, contentNode is null and a NullReferenceException is thrown
                        // here. The catch below handles only XmlException.
                        return ParseElement(contentNode.FirstChild);
                    }
                }
                catch (XmlException)
                {

                }
            }
            return null;
        }

        /// <summary>
        /// Collect all existing reference node and returns them as a dictionary.
        /// </summary>
        /// <param name="targetElement">Node for search.</param>
        /// <param name="targetDictionary">Dictionary to fill. Source dictionary.</param>
        /// <returns>Dictionary with pairs [Reference Id]:[Reference Node]</returns>
        public Dictionary<string, XmlNode> SearchReferenceNodesRecursively(DocumentSchemaNode targetElement, Dictionary<string, XmlNode> targetDictionary)
        {
            if (targetDictionary == null)
            {
                targetDictionary = new Dictionary<string, XmlNode>();
            }

            if (targetElement != null)
            {
                ExternalDocumentElement tieElement = targetElement as ExternalDocumentElement;

                // An id already collected, or one missing from the cache, adds nothing. The walk
                // still descends into the children.
                if (tieElement != null
                    && !string.IsNullOrEmpty(tieElement.ReferenceId)
                    && !targetDictionary.ContainsKey(tieElement.ReferenceId)
                    && ReferencesCache.TryGetValue(tieElement.ReferenceId, out XmlNode referenceNode))
                {
                    targetDictionary[tieElement.ReferenceId] = referenceNode;
                }
                
                foreach (DocumentSchemaNode childElement in targetElement.Childs)
                {
                    SearchReferenceNodesRecursively(childElement, targetDictionary);
                }

            }

            return targetDictionary;
        }

        /// <summary>
        /// Collect all existing reference node and returns them as a dictionary.
        /// </summary>
        /// <param name="targetElement">Node for search.</param>
        /// <returns>Dictionary with pairs [Reference Id]:[Reference Node]</returns>
        public Dictionary<string, XmlNode> SearchReferenceNodesRecursively(DocumentSchemaNode targetElement)
        {
            Dictionary<string, XmlNode> newDict = new Dictionary<string, XmlNode>();

            return SearchReferenceNodesRecursively(targetElement, newDict);
        }

        /// <summary>
        /// Collect all existing GeneratedContent node and returns them as a dictionary.
        /// </summary>
        /// <param name="targetElement">Node for search.</param>
        /// <param name="targetDictionary">Dictionary to fill. Source dictionary.</param>
        /// <returns>Dictionary with pairs [Reference Id]:[Reference Node]</returns>
        public Dictionary<string, XmlNode> SearchGeneratedContentNodesRecursively(DocumentSchemaNode targetElement, Dictionary<string, XmlNode> targetDictionary)
        {
            if (targetDictionary == null)
            {
                targetDictionary = new Dictionary<string, XmlNode>();
            }

            if (targetElement != null)
            {
                DocumentSchemaElement element = targetElement as DocumentSchemaElement;

                // Only dynamic elements whose generated content is already cached are collected.
                // GetDynamicContent is not called here, so nothing new is generated during export.
                if (element != null
                    && element.ContentType == ElementContentType.Dynamic
                    && !targetDictionary.ContainsKey(element.Uid)
                    && DynamicContentCache.TryGetValue(element.Uid, out XmlNode generatedContentNode))
                {
                    targetDictionary.Add(element.Uid, generatedContentNode);
                }

                foreach (DocumentSchemaNode childElement in targetElement.Childs)
                {
                    SearchGeneratedContentNodesRecursively(childElement, targetDictionary);
                }
            }

            return targetDictionary;
        }

        /// <summary>
        /// Collect all existing GeneratedContent node and returns them as a dictionary.
        /// </summary>
        /// <param name="targetElement">Node for search.</param>
        /// <returns>Dictionary with pairs [Reference Id]:[Reference Node]</returns>
        public Dictionary<string, XmlNode> SearchGeneratedContentNodesRecursively(DocumentSchemaNode targetElement)
        {
            Dictionary<string, XmlNode> newDict = new Dictionary<string, XmlNode>();

            return SearchGeneratedContentNodesRecursively(targetElement, newDict);
        }

        #endregion

        #region SharedData
        /// <summary>
        /// Retrieves shared object from repository.
        /// </summary>
        /// <param name="dataKey">Unique key of shared data instance.</param>
        /// <returns>Requested instance.</returns>
        public object GetSharedData(string dataKey)
        {
            // An unknown key gives null, the same result as a key stored with a null value.
            if (!SharedData.ContainsKey(dataKey))
            {
                return null;
            }

            return SharedData[dataKey];
        }

        /// <summary>
        /// Stores shared object into repository.
        /// </summary>
        /// <param name="dataKey">Unique key of shared data instance.</param>
        /// <param name="data">Data object.</param>
        public void SetSharedData(string dataKey, object data)
        {
            // Setting a key again replaces the earlier object.
            SharedData[dataKey] = data;
        }
        #endregion

        #endregion
    }

    #endregion
}
