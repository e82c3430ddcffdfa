/*
 * Tracks a table row's cells in column order and links the row to its enclosing table. Setting
 * Parent finds the nearest table ancestor and registers the row there. RegisterCell and
 * UnregisterCell keep each cell's Index equal to its position in Cells.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

namespace Aras.TDF.Base
{
	public class TableRowDocumentElement : DocumentSchemaElement
	{
		private readonly List<TableCellDocumentElement> _cells = new List<TableCellDocumentElement>();

		public TableDocumentElement Table { get; set; }		
		public IList<TableCellDocumentElement> Cells { get { return _cells; } }

		public int CellCount { get { return Cells.Count; } }
		
		public override DocumentSchemaElement Parent
		{
			get { return base.Parent; }
			// Index is reset to 0 before RegisterRow computes the real position; with no table
			// ancestor, Table becomes null.
			set
			{
				base.Parent = value;
				Table = FindOwner();
				Index = 0;
				Table?.RegisterRow(this);
			}
		}

		public int Index { get; set; }

		public TableRowDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
			: base(factory, elementOrigin)
		{
		}

		public bool IsValid()
		{			
			// A detached row is always valid; otherwise its cell count must equal the table's
			// CellCount. ParseMergeAttribute skips invalid rows.
			return Table == null || Cells.Count == Table.CellCount;
		}

		public void RegisterCell(DocumentSchemaElement targetElement)
		{
			if (targetElement != null && targetElement.SchemaType.HasFlag(SchemaNodeDataTypes.TableCell))
			{
				var targetCell = targetElement as TableCellDocumentElement;

				if (targetCell != null)
				{					
					var targetIndex = -1;

					// Inserts the cell after the last cell that precedes it in Childs and
					// renumbers the cells after it. Example: cells at 0 and 1 before it put it at
					// 2, and the former cell 2 becomes 3.
					for (var c = 0; c < Childs.Count; c++)
					{
						var currentElement = Childs[c];

						if (currentElement == targetCell)
							break;
						
						if (currentElement.SchemaType.HasFlag(SchemaNodeDataTypes.TableCell))
							targetIndex = (currentElement as TableCellDocumentElement).Index;
					}

					_cells.Insert(targetIndex + 1, targetCell);

					targetCell.Index = targetIndex + 1;

					for (var i = targetIndex + 2; i < _cells.Count; i++)
						_cells[i].Index = i;
				}
			}
		}

		public void UnregisterCell(DocumentSchemaElement targetElement)
		{
			if (targetElement != null && targetElement.SchemaType.HasFlag(SchemaNodeDataTypes.TableCell))
			{
				var targetCell = targetElement as TableCellDocumentElement;

				if (targetCell != null && targetCell.Row == this)
				{					
					_cells.Remove(targetCell);
					// -1 marks the cell as out of the row; the remaining cells are renumbered from
					// 0.
					targetCell.Index = -1;

					for (var i = 0; i < _cells.Count; i++)
						_cells[i].Index = i;
				}
			}
		}

		public override void ClearChilds()
		{
			// Row childs are cells; while the row belongs to a table, the table decides about them.
			if (Table == null)
			{
				base.ClearChilds();
				_cells.Clear();
			}
		}

		private TableDocumentElement FindOwner()
		{
			// Walks up the parents to the nearest Table-typed ancestor, giving null if there is
			// none.
			DocumentSchemaElement owner = Parent;

			while (owner != null && !owner.SchemaType.HasFlag(SchemaNodeDataTypes.Table))
				owner = owner.Parent;

			return owner as TableDocumentElement;
		}
	}
}
