/*
 * Wraps one element item of a content model and builds the database schema and data behind it.
 * Parent, children and sort order come from the element's stored properties and the owning
 * document's element list. PopulateSchemaImplementation first rejects a cyclic parent chain. It
 * then creates or renames the element's generated relationship item type, syncs its binding and
 * recurses into the element's properties. MigrateElementParents reads requested parent changes
 * from the request state and applies them one MigrationPath at a time. Each step rewrites the
 * parent_reference_id column by SQL or by adding items, and may renumber sort orders.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Aras.Server.Core.CMF;

namespace Aras.Server.Core
{
	/// <summary>
	/// Element type in the model.
	/// </summary>
	internal class DocumentElementType : RelationshipItemContext<DocumentType>
	{
		/// <summary>
		/// Exception thrown when the chain of element parents is recursive.
		/// </summary>
		[Serializable]
		public class SelfParentException : Exception
		{
			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			protected SelfParentException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public SelfParentException() { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public SelfParentException(string message) : base(message) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public SelfParentException(string message, Exception ex) : base(message, ex) { }

			/// <summary>
			/// Builds the message from the chain gathered by CheckParent, where the repeated
			/// element appears at both ends.
			/// </summary>
			public SelfParentException(IList<DocumentElementType> elements) : base(ComposeMessage(elements)) { }

			private static string ComposeMessage(IList<DocumentElementType> elements)
			{
				var message = new System.Text.StringBuilder("Parent's chain of Document Elements is recursive: ");
				// Joins names with " > " and ends with a period, so [A, B, A] gives "...recursive:
				// A > B > A.".
				for (var i = 0; i < elements.Count; i++)
				{
					message.Append(elements[i].Name);
					if (i < elements.Count - 1)
					{
						message.Append(" > ");
					}
				}
				message.Append('.');
				return message.ToString();
			}
		}

		/// <summary>
		/// Name of the element/type name.
		/// </summary>
		public string Name
		{
			get
			{
				// Reads as an empty string when the item has no name.
				return Item.getProperty("name", String.Empty);
			}
			set
			{
				Item.setProperty("name", value);
			}
		}

		/// <summary>
		/// Caches the parsed sort order; null means not yet read or not parseable.
		/// </summary>
		private int? _sortOrder;

		/// <summary>
		/// Order of the elements.
		/// </summary>
		public int? SortOrder
		{
			get
			{
				// When the stored value is missing or not an integer, the cache stays null and
				// every read parses the item again.
				return this._sortOrder ?? (this._sortOrder = this.GetSortOrder());
			}
			set
			{
				this._sortOrder = value;
				// Writes invariant-culture digits so parsing is not affected by locale; a null
				// value clears the stored property.
				this.Item.setProperty("sort_order", (value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null));
			}
		}

		private int? GetSortOrder()
		{
			int result;
			// Any text that does not parse as an int yields null rather than an exception.
			if (!int.TryParse(Item.getProperty("sort_order"), out result))
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Treats a missing sort order as 0, which gives SetCorrectSortOrder a number to compare
		/// and take the maximum of.
		/// </summary>
		public int SortOrderNotNull
		{
			get
			{
				return SortOrder ?? 0;
			}
		}

		/// <summary>
		/// Label by which should be this type named in UI.
		/// </summary>
		public string GeneratedLabelSingular
		{
			get
			{
				// For an element named "Chapter" this gives "CMF Element Chapter".
				return "CMF Element " + this.Name;
			}
		}

		/// <summary>
		/// Label by which should be a collection of this type named in UI.
		/// </summary>
		public string GeneratedLabelPlural
		{
			get
			{
				return "CMF Elements " + this.Name;
			}
		}

		/// <summary>
		/// The default permission for created properties of the element.
		/// </summary>
		public string DefaultPermission
		{
			get { return Item.getProperty("default_permission", String.Empty); }
			set { Item.setProperty("default_permission", value); }
		}

		/// <summary>
		/// Document of this element.
		/// </summary>
		public DocumentType Document
		{
			get
			{
				// The document is the source of this element's relationship item.
				return this.SourceID;
			}
		}

		/// <summary>
		/// Parent element of this element (could be null if element belongs to a document directly).
		/// </summary>
		public DocumentElementType Parent
		{
			get
			{
				string parentId = Item.getProperty("parent");
				// The parent is stored as an ID and resolved by scanning the document's elements,
				// so an empty or unknown ID gives null.
				return Document.Elements.FirstOrDefault(element => element.ID == parentId);
			}
			set
			{
				Item.setProperty("parent", value != null ? value.ID : null);
			}
		}

		/// <summary>
		/// Gets child elements of this element.
		/// </summary>
		/// <returns>Child elements.</returns>
		public IEnumerable<DocumentElementType> GetChildren()
		{
			string id = this.ID;
			// Compares the raw stored parent ID with this element's ID; elements with no parent
			// never match.
			return Document.Elements.Where(element => element.Item.getProperty("parent") == id);
		}

		/// <summary>
		/// Gets all chain of parents of this element.
		/// </summary>
		/// <returns>Element's path.</returns>
		public List<DocumentElementType> ElementsPath
		{
			get
			{
				var result = new List<DocumentElementType>();
				// Lists this element first and the root-most ancestor last.
				for (DocumentElementType element = this; element != null; element = element.Parent)
				{
					result.Add(element);
				}
				return result;
			}
		}

		/// <summary>
		/// Item type which is automatically generated for this element according to its name.
		/// </summary>
		public ItemType GeneratedType
		{
			get
			{
				if (Document == null)
				{
					return null;
				}
				// The result is null when there is no document, no stored ID, or no relationship
				// type on the document's item type whose item type has that ID.
				string generatedTypeId = Item.getProperty("generated_type");
				RelationshipType relat = null;
				if (!string.IsNullOrEmpty(generatedTypeId))
				{
					relat = Document.LinkedItemType.RelationshipTypes.FirstOrDefault(rel => rel.ItemType.ID == generatedTypeId);
				}
				return relat == null ? null : relat.ItemType;
			}
			set
			{
				Item.setProperty("generated_type", value != null ? value.ID : null);
			}
		}

		/// <summary>
		/// Walks the parent chain as it stood before pending changes. For elements that are keys in
		/// oldParents, it follows the recorded ID instead of the current Parent. An empty recorded
		/// ID ends the chain, and an ID not found in the document makes First throw. The result
		/// starts with this element.
		/// </summary>
		public List<DocumentElementType> GetObsoleteElementsPath(Dictionary<DocumentElementType, string> oldParents)
		{
			var result = new List<DocumentElementType>();
			DocumentElementType element = this;
			while (element != null)
			{
				result.Add(element);
				string replaceId;
				if (!oldParents.TryGetValue(element, out replaceId))
				{
					element = element.Parent;
				}
				else
				{
					if (!string.IsNullOrEmpty(replaceId))
					{
						element = element.Document.Elements.First(e => e.ID == replaceId);
					}
					else
					{
						element = null;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the relationship type itself rather than its item type. Unlike GeneratedType, it
		/// does not check for a missing document.
		/// </summary>
		public RelationshipType GetGeneratedTypeRelationship()
		{
			string generatedTypeId = Item.getProperty("generated_type");
			if (string.IsNullOrEmpty(generatedTypeId))
			{
				return null;
			}
			return Document.LinkedItemType.RelationshipTypes.FirstOrDefault(r => r.ItemType.ID == generatedTypeId);
		}

		/// <summary>
		/// Property types of this element; PopulateSchemaImplementation, permission migration and
		/// conversion to properties iterate over them.
		/// </summary>
		public RelationshipItemCollection<DocumentElementPropertyType, DocumentElementType> Properties { get; private set; }

		public RelationshipItemCollection<DocumentElementBindingType, DocumentElementType> Bindings { get; private set; }

		public RelationshipItemCollection <ElementAllowedPermission, DocumentElementType > AllowedPermissions { get; private set; }

		/// <summary>
		/// Item binding.
		/// </summary>
		public DocumentElementBindingType Binding
		{
			get
			{
				// Only the first binding counts as the element's binding.
				return Bindings.FirstOrDefault();
			}
			set
			{
				// Null cannot be used to remove a binding. A non-null value replaces the first
				// entry or becomes the only one.
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				if (Bindings.Count == 0)
				{
					Bindings.Add(value);
					return;
				}
				Bindings[0] = value;
			}
		}

		public DocumentElementType() : base("cmf_ElementType")
		{
			// Each collection is tied to this element and to the relationship item type named in
			// its constructor.
			this.Properties = new RelationshipItemCollection<DocumentElementPropertyType, DocumentElementType>(this, "cmf_PropertyType");
			this.Bindings = new RelationshipItemCollection<DocumentElementBindingType, DocumentElementType>(this, "cmf_ElementBinding");
			this.AllowedPermissions = new RelationshipItemCollection<ElementAllowedPermission, DocumentElementType>(this, "cmf_ElementAllowedPermission");
		}

		public override void RebindRecursive(Aras.IOM.Item item)
		{
			base.RebindRecursive(item);
			// Properties and bindings are rebound to the same item after the base rebinding.
			this.Properties.RebindRecursive(item);
			this.Bindings.RebindRecursive(item);
		}

		/// <summary>
		/// Populates the item type to have a specific structure.
		/// </summary>
		/// <param name="polymorphicQueue">Queue that collects the generated element types.</param>
		public void PopulateSchemaImplementation(PolymorphicQueue polymorphicQueue)
		{
			// Runs before any schema change, so a cyclic parent chain throws SelfParentException
			// and nothing is created.
			this.CheckParent(new List<DocumentElementType>());

			// create new item type for element
			if (this.GeneratedType == null)
			{
				// create relationship type for document type which should use a generated item type
				RelationshipType newRelationship = Context.New<RelationshipType>("add", rest =>
				{
					// The new relationship type and item type share the element's name and are
					// hidden from "all" lists.
					rest.ID = MethodUtils.NewId();
					rest.Name = this.Name;
					rest.Description = "This was automatically generated for Content Modeling Framework.";
					rest.HideInAll = true;
					rest.ItemType = Context.New<ItemType>("add", itype =>
					{
						itype.Name = this.Name;
						itype.UseSourceAccess = true;
						itype.AllowPrivatePermission = false;
						itype.EnforceDiscovery = true;
						itype.IsRelationship = true;

						// reference_id identifies a stored element row and parent_reference_id
						// points to a parent element's row. The migration SQL and
						// MigrationParentDown rely on these two 32-character string columns.
						itype.Properties.Add(Context.New<Property>("add", prop =>
						{
							prop.Name = "reference_id";
							prop.Label = "Reference ID";
							prop.DataType = "string";
							prop.StoredLength = 32;
							prop.IsRequired = true;
							prop.IsUnique = false;
						}));
						itype.Properties.Add(Context.New<Property>("add", prop =>
						{
							prop.Name = "parent_reference_id";
							prop.Label = "Reference ID of parent element";
							prop.DataType = "string";
							prop.StoredLength = 32;
							prop.IsRequired = false;
						}));
					});
					rest.ChangeEnglishLabel(this.GeneratedLabelSingular, this.GeneratedLabelPlural);
				});
				// Records the generated type on the element and marks the element for edit so
				// generated_type is saved. The relationship is attached to the document's item
				// type, and the new type's ID is queued.
				this.GeneratedType = newRelationship.ItemType;
				this.Document.LinkedItemType.RelationshipTypes.Add(newRelationship);
				Item.setAction("edit");
				polymorphicQueue.ElementTypes.Add(this.GeneratedType.ID);
			}
			else
			{
				// Non-null here because GeneratedType found a relationship with the same item type
				// ID.
				var generatedTypeRelationship = this.GetGeneratedTypeRelationship();
				// when the element has been renamed, rename the generated type and its English label
				if (generatedTypeRelationship.Name != this.Name)
				{
					generatedTypeRelationship.Name = this.Name;
					generatedTypeRelationship.ItemType.Name = this.Name;
					generatedTypeRelationship.ChangeEnglishLabel(this.GeneratedLabelSingular, this.GeneratedLabelPlural);
					generatedTypeRelationship.Item.setAction("edit");
					generatedTypeRelationship.ItemType.Item.setAction("edit");
				}
			}
			
			// The generated type has a bound_item_id property exactly when bound. A missing column
			// with a binding adds it, and a column without a binding removes it. Otherwise an
			// existing binding is updated, and with neither nothing happens.
			if
			(
				Binding != null
				&&
				GeneratedType.Properties.FirstOrDefault(p => p.Name == "bound_item_id") == null
			)
			{
				Binding.AddBinding();
			}
			else if
			(
				Binding == null
				&&
				GeneratedType.Properties.FirstOrDefault(p => p.Name == "bound_item_id") != null
			)
			{
				DocumentElementBindingType.RemoveBinding(GeneratedType);
			}
			else if (Binding != null)
			{
				Binding.UpdateBinding();
			}


			// generate items for properties too
			foreach (DocumentElementPropertyType property in Properties)
			{
				// Properties are generated after the element's own type exists, since the
				// element's type was created or found above.
				property.PopulateSchemaImplementation(polymorphicQueue);
			}
		}

		/// <summary>
		/// Collects the chain from this element upward. Meeting an element already in the list adds
		/// it again and throws. A root element returns without adding itself, so an acyclic chain
		/// ends quietly.
		/// </summary>
		public void CheckParent(List<DocumentElementType> elements)
		{
			if (elements.Contains(this))
			{
				elements.Add(this);
				throw new SelfParentException(elements);
			}
			DocumentElementType parent = this.Parent;
			if (parent != null)
			{
				elements.Add(this);
				parent.CheckParent(elements);
			}
		}

		public void MigratePropertiesPermissions(IContextState requestState)
		{
			string elementPermission = null;
			// The request state maps an element ID to a dictionary of submitted property values.
			if (requestState.Contains(this.ID))
			{
				((Dictionary<string, string>) requestState[this.ID]).TryGetValue("default_permission",
				                                                                  out elementPermission);
			}
			// A non-empty submitted default_permission wins; otherwise the element's stored
			// default is passed to each property.
			if (string.IsNullOrEmpty(elementPermission))
			{
				elementPermission = this.DefaultPermission;
			}
			foreach (var prop in this.Properties)
			{
				prop.MigratePermissions(requestState, elementPermission);
			}
		}
		/// <summary>
		/// Does nothing for an empty collection. It collects submitted "parent" values, drops those
		/// that match the current parent, and then applies the remaining moves one at a time.
		/// </summary>
		public static void MigrateElementParents(ICollection<DocumentElementType> elements, IDatabase database, IContextState requestState)
		{
			if (elements.Count == 0)
			{
				return;
			}
			var parentsNewValue = new Dictionary<DocumentElementType, string>();
			var needRecalculateSortOrder = new List<DocumentElementType>();
			foreach (var element in elements)
			{
				if (!requestState.Contains(element.ID))
				{
					continue;
				}
				var props = (Dictionary<string, string>) requestState[element.ID];
				string newValue;
				if (props.TryGetValue("parent", out newValue))
				{
					parentsNewValue[element] = newValue;
				}
				// Elements whose request did not set sort_order have their sort order recalculated
				// once their move is applied.
				if (!props.ContainsKey("sort_order"))
				{
					needRecalculateSortOrder.Add(element);
				}
			}
			//clear from queue if not real changing
			foreach (DocumentElementType element in parentsNewValue.Keys.ToList())
			{
				// Both the current parent and the submitted value being empty also counts as no
				// change.
				if
					(
					(element.Parent == null ? string.IsNullOrEmpty(parentsNewValue[element]) : element.Parent.ID == parentsNewValue[element])
					)
				{
					parentsNewValue.Remove(element);
				}
			}
			if (parentsNewValue.Count == 0)
			{
				return;
			}
			// Table names and elements come from the first element's document, so all given
			// elements are taken to share that document.
			DocumentElementType first = elements.First();
			InnovatorDatabase ido = database.InnDatabase;
			var generatedTableNames = new Dictionary<DocumentElementType, string>();
			DocumentType document = first.Document;
			foreach (DocumentElementType element in document.Elements)
			{
				// Every element of the document needs a generated type here, since its name gives
				// the table name.
				generatedTableNames[element] = database.GenerateTableName(element.GeneratedType.Name);
			}
			do
			{
				// Paths are recomputed on each pass because removing an applied entry makes that
				// element's path follow its current parent.
				var obsoletePaths = new Dictionary<DocumentElementType, List<DocumentElementType>>();
				foreach (DocumentElementType element in document.Elements)
				{
					obsoletePaths[element] = element.GetObsoleteElementsPath(parentsNewValue);
				}
				var pathsToApply = new List<MigrationPath>();
				foreach (DocumentElementType element in parentsNewValue.Keys)
				{
					pathsToApply.Add(new MigrationPath(element, parentsNewValue[element], obsoletePaths));
				}
				// Only one move is applied per pass; the rest are rebuilt against the updated
				// dictionary.
				MigrationPath pathToApply = MigrationPath.SelectNextToApply(pathsToApply);
				pathToApply.Apply(ido, generatedTableNames, parentsNewValue, needRecalculateSortOrder.Contains(pathToApply.Element));
				parentsNewValue.Remove(pathToApply.Element);
			}
			while (parentsNewValue.Count > 0);
		}
		/// <summary>
		/// Describes one element's move as steps up from the old parent's chain to a shared
		/// ancestor, then steps down into the new parent's chain.
		/// </summary>
		private class MigrationPath
		{
			public DocumentElementType Element { get; private set; }

			private readonly DocumentElementType _oldParent;
			private readonly DocumentElementType _newParent;
			private readonly List<DocumentElementType> _pathUp = new List<DocumentElementType>();
			private readonly List<DocumentElementType> _pathDown = new List<DocumentElementType>();
			private readonly bool _isCyclic;
			public MigrationPath(DocumentElementType element, string oldParentId, Dictionary<DocumentElementType, List<DocumentElementType>> obsoletePaths)
			{
				this.Element = element;
				// The value taken from the dictionary is treated as the element's previous parent,
				// while the current Parent property is taken as its new parent.
				_oldParent = !string.IsNullOrEmpty(oldParentId) ? element.Document.Elements.First(e => e.ID == oldParentId) : null;
				_newParent = element.Parent;
				// The move is cyclic when the element lay on the new parent's former chain, that
				// is, when it moves under one of its former descendants.
				_isCyclic = _newParent != null && obsoletePaths[_newParent].Contains(element);
				var oldPath = _oldParent != null ? new List<DocumentElementType>(obsoletePaths[_oldParent]) : new List<DocumentElementType>();
				var newPaths = _newParent != null ? new List<DocumentElementType>(obsoletePaths[_newParent]) : new List<DocumentElementType>();
				// Each path lists its start element first. With an old chain [B, A] and a new
				// chain [C, A], _pathUp becomes [B], stopping at the shared A, and _pathDown
				// becomes [C].
				foreach (DocumentElementType e in oldPath)
				{
					if (newPaths.Contains(e))
					{
						break;
					}
					_pathUp.Add(e);
				}
				newPaths.RemoveAll(e => oldPath.Contains(e));
				// Reversing puts the elements nearest the shared ancestor first, so rows are moved
				// down one level at a time.
				newPaths.Reverse();
				foreach (DocumentElementType e in newPaths)
				{
					_pathDown.Add(e);
				}
			}

			public void Apply(InnovatorDatabase db, Dictionary<DocumentElementType, string> generatedTableNames, Dictionary<DocumentElementType, string> elementsToChangeParent, bool recalculateSortOrder)
			{
				string tempParentId;
				// Finds the first up-step element that is a root, taking its pending parent value
				// when it has one and its current Parent otherwise.
				int nullParentIndex = _pathUp.FindIndex(e => elementsToChangeParent.TryGetValue(e, out tempParentId) ? tempParentId == null : e.Parent == null);
				if (nullParentIndex < 0)
				{
					// With no root on the way, each up step replaces a row's parent reference with
					// the parent row's own parent reference.
					foreach (DocumentElementType e in _pathUp)
					{
						MigrationParentUp(db, generatedTableNames[this.Element], generatedTableNames[e]);
					}
				}
				else if (nullParentIndex == _pathUp.Count - 1)
				{
					// When only the last step is a root, the element ends up with no parent, so
					// the whole column is cleared.
					MigrationParentClear(db, generatedTableNames[this.Element]);
				}
				else
				{
					throw new Exception("Impossible situation (move up after null). Migration of elements parents has broken.");
				}
				foreach (DocumentElementType e in _pathDown)
				{
					MigrationParentDown(this.Element, e);
				}
				if (recalculateSortOrder)
				{
					this.Element.SetCorrectSortOrder();
				}
			}

			public static MigrationPath SelectNextToApply(IEnumerable<MigrationPath> allPossiblePaths)
			{
				// Applies non-cyclic moves first, then those with fewer up steps, then those with
				// fewer down steps.
				return allPossiblePaths.OrderBy(p => p._isCyclic ? 1 : 0).ThenBy(p => p._pathUp.Count).ThenBy(p => p._pathDown.Count).First();
			}

			public override string ToString()
			{
				return
					string.Format(CultureInfo.InvariantCulture, "\"{0}\" [FROM \"{1}\" TO \"{2}\"] : {3} up, {4} down{5}",
					              Element.Name,
					              _oldParent != null ? _oldParent.Name : "<NULL>",
					              _newParent != null ? _newParent.Name : "<NULL>",
					              _pathUp.Count,
					              _pathDown.Count,
					              _isCyclic ? " (cyclic)" : string.Empty
					              );
			}
		}
		private static void MigrationParentClear(InnovatorDatabase database, string thisTableName)
		{
			const string SQL =
				"update {0} set [{1}] = NULL";
			// Clears parent_reference_id on every row of the table.
			database.ExecuteSQL(String.Format(CultureInfo.InvariantCulture, SQL, database.QuoteName(thisTableName), "parent_reference_id"));
		}

		private static void MigrationParentUp(InnovatorDatabase database, string thisTableName, string parentTableName)
		{
			// Child rows whose parent_reference_id matches a parent row's reference_id take over
			// that row's parent_reference_id. Rows without a match are left unchanged.
			const string SQL =
				"update tableChild set [{2}] = tableParent.[{2}]" +
				" from innovator.{0} tableChild" +
				" inner join innovator.{1} tableParent on tableChild.[{2}] = tableParent.[{3}]";
			database.ExecuteSQL(String.Format(CultureInfo.InvariantCulture, SQL, database.QuoteName(thisTableName),
			                                  database.QuoteName(parentTableName), "parent_reference_id", "reference_id"));
		}

		private static void MigrationParentDown(DocumentElementType element, DocumentElementType newParent)
		{
			ItemObjectContext context = element.Context;

			// Loads every stored row of this element's type with the columns needed to relink it.
			Aras.IOM.Item elementsTable = element.Context.Innovator.newItem(element.Name, "get");
			elementsTable.setAttribute("select", String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", "id",
			                                                   "source_id", "reference_id",
			                                                   "parent_reference_id"));
			elementsTable = elementsTable.apply();
			if (elementsTable.getItemCount() == 0)
			{
				return;
			}

			var parents = context.Innovator.newItem(newParent.Name, "get");
			parents.setAttribute("select", String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", "id",
			                                             "source_id", "reference_id",
			                                             "parent_reference_id"));
			parents = parents.apply();

			string parentReferenceId;

			// Maps a parent row's own parent_reference_id to its reference_id, so element rows
			// that share an upper reference reuse one intermediate parent row. The first parent
			// row found wins, and null keys are allowed.
			IDictionary<string, string> generatedItems = new StringDictionaryWithNullKey<string>();
			for (int j = 0; j < parents.getItemCount(); j++)
			{
				Aras.IOM.Item parenti = parents.getItemByIndex(j);
				var sourceParentReferenceId = parenti.getProperty("parent_reference_id");
				if (!generatedItems.ContainsKey(sourceParentReferenceId))
				{
					generatedItems[sourceParentReferenceId] = parenti.getProperty("reference_id");
				}
			}

			for (var j = 0; j < elementsTable.getItemCount(); j++)
			{
				Aras.IOM.Item ni = elementsTable.getItemByIndex(j);
				string sourceParentReferenceId = ni.getProperty("parent_reference_id");
				string sourceId = ni.getProperty("source_id");

				// Without a reusable parent row, a new one is added under the element row's
				// source. One item per property type of the new parent is also added, pointing to
				// that row.
				if (!generatedItems.TryGetValue(sourceParentReferenceId, out parentReferenceId))
				{
					parentReferenceId = MethodUtils.NewId();
					Aras.IOM.Item parenti = context.Innovator.newItem(newParent.Name, "add");
					parenti.setProperty("source_id", sourceId);
					parenti.setProperty("reference_id", parentReferenceId);
					parenti.setProperty("parent_reference_id", sourceParentReferenceId);
					parenti.apply();
					// A new parent row with an empty parent reference is not cached, so later rows
					// with an empty reference each get their own new row.
					if (!string.IsNullOrEmpty(sourceParentReferenceId))
					{
						generatedItems[sourceParentReferenceId] = parentReferenceId;
					}
					foreach (var prop in newParent.Properties)
					{
						Aras.IOM.Item propi = context.Innovator.newItem(prop.Name, "add");
						propi.setProperty("source_id", sourceId);
						propi.setProperty("element_reference_id", parentReferenceId);
						propi.apply();
					}
				}

				// Repoints the element row at the found or created parent row.
				Aras.IOM.Item ei = context.Innovator.newItem(element.Name, "edit");
				ei.setID(ni.getID());
				ei.setProperty("parent_reference_id", parentReferenceId);
				ei.apply();
			}
		}

		internal void SetCorrectSortOrder()
		{
			var parentId = this.Item.getProperty("parent");
			var siblings = this.Document.Elements.Where(element => element.Item.getProperty("parent") == parentId).ToList();
			siblings.Remove(this);
			
			// Takes the highest sibling order. Without siblings, it takes the parent's order, or 0
			// for a root element.
			int previousSortOrder = siblings.Count > 0 ? siblings.Max(e => e.SortOrderNotNull) : string.IsNullOrEmpty(parentId) ? 0 : this.Parent.SortOrderNotNull;
			// Considers elements anywhere in the document, not only siblings. Elements without a
			// sort order fail the comparison and are left out.
			var elementsToReorderSortOrder = this.Document.Elements.Where(e => e.SortOrder > previousSortOrder).OrderBy(e => e.SortOrder).ToList();
			elementsToReorderSortOrder.Remove(this);

			var sb = new System.Text.StringBuilder("<AML>");
			var innovator = this.Context.Innovator;
			// Example: a sibling maximum of 256 gives 384. If other elements hold 300 and 512,
			// then 300 ≤ 384, so they become 512 and 640 in ascending order.
			int newSortOrder = previousSortOrder + 128;
			// A locked item is changed with "update" and an unlocked one with "edit".
			var updater = innovator.newItem("cmf_ElementType", IsLocked ? "update" : "edit");
			updater.setID(this.ID);
			updater.setProperty("sort_order", newSortOrder.ToString(CultureInfo.InvariantCulture));
			sb.Append(updater.node.OuterXml);
			if (elementsToReorderSortOrder.Count > 0)
			{
				var firstConflictingSortOrder = elementsToReorderSortOrder.Min(e => e.SortOrder);
				if (firstConflictingSortOrder <= newSortOrder)
				{
					foreach (var item in elementsToReorderSortOrder)
					{
						newSortOrder += 128;
						updater = innovator.newItem("cmf_ElementType", item.IsLocked ? "update" : "edit");
						updater.setID(item.ID);
						updater.setProperty("sort_order", newSortOrder.ToString(CultureInfo.InvariantCulture));
						sb.Append(updater.node.OuterXml);
					}
				}
			}
			sb.Append("</AML>");
			// All changes go out in one AML request.
			innovator.applyAML(sb.ToString());
		}

		public void MigrationConvertToProperties(IDatabase database)
		{
			// Only a leaf element with a parent can be converted. Both checks run before any data
			// changes.
			if (this.GetChildren().Any())
			{
				throw new HasChildrenException();
			}
			if (this.Parent == null)
			{
				throw new NoParentException();
			}
			foreach (var prop in Properties)
			{
				// Each property is moved to the parent element before the element is deleted.
				prop.MigrationChangeParent(this.Parent, database);
			}
			// The delete is sent as a relationship of a document edit built from
			// Document.GetEditActionWithoutLockChange.
			var doc = Context.Innovator.newItem("cmf_ContentType", Document.GetEditActionWithoutLockChange());
			doc.setID(Document.ID);
			var del = Context.Innovator.newItem("cmf_ElementType", "delete");
			del.setID(this.ID);
			doc.addRelationship(del);
			doc.apply();
		}

		/// <summary>
		/// Exception is thrown when element has child elements.
		/// </summary>
		[Serializable]
		public class HasChildrenException : Exception
		{
			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			protected HasChildrenException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public HasChildrenException() : base("This element can't be converted to properties because it has child elements.") { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public HasChildrenException(string message) : base(message) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public HasChildrenException(string message, Exception ex) : base(message, ex) { }
		}

		/// <summary>
		/// Exception is thrown when element has no parent element.
		/// </summary>
		[Serializable]
		public class NoParentException : Exception
		{
			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			protected NoParentException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public NoParentException() : base("This element can't be converted to properties because it hasn't parent element.") { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public NoParentException(string message) : base(message) { }

			/// <summary>
			/// Constructs an instance of the exception.
			/// </summary>
			public NoParentException(string message, Exception ex) : base(message, ex) { }
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "Element type \"{0}\".", this.Name);
		}
	}
}
