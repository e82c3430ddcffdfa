/*
 * Keeps a table element's rows, cells and merged-cell layout in step with its XML origin. A merged
 * block is an origin cell whose MergeInfo.Width and Height count the extra columns and rows it
 * covers, while every cell in the block carries the same merge id. Merging and inserting or
 * removing rows and columns adjust those spans, and OnChange renumbers indexes, rebuilds the ids
 * and rewrites the MergeMatrix attribute. ParseMergeAttribute reads that attribute back when rows
 * already exist at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using Aras.IOM;
using Newtonsoft.Json;


namespace Aras.TDF.Base
{
	public class TableDocumentElement : DocumentSchemaElement
	{
		/// <summary>
		/// Number of rows created when the table starts empty; it is replaced by the "length" value
		/// of a stored merge matrix.
		/// </summary>
		private int _defaultRowCount = 2;
		/// <summary>
		/// Node names of the first row and cell, reused as templates by AddRow and AddColumn.
		/// </summary>
		private string _rowElementName;
		private string _cellElementName;

		private readonly List<TableRowDocumentElement> _rows = new List<TableRowDocumentElement>();
		/// <summary>
		/// Raw MergeMatrix JSON as last read by ParseMergeAttribute.
		/// </summary>
		protected string MergeMatrixInfo { get; set; }

		/// <summary>
		/// Column count shared by every row. It is set from the first row, the merge matrix or the
		/// constructor, and afterwards changed only by AddColumn and RemoveColumn.
		/// </summary>
		public int CellCount { get; private set; } = 2;
		public IList<TableRowDocumentElement> Rows { get { return _rows; } }
		public int RowCount { get { return Rows.Count; } }

		public TableDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
			: this(factory, elementOrigin, 0, 0)
		{
		}

		/// <summary>
		/// Counts of zero or less keep the 2 x 2 default; they only matter when the origin has no
		/// rows yet.
		/// </summary>
		public TableDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin, int requiredRowCount, int requiredCellCount)
			: base(factory, elementOrigin)
		{
			if (requiredRowCount > 0)
				_defaultRowCount = requiredRowCount;

			if (requiredCellCount > 0)
				CellCount = requiredCellCount;

			Initialize();
		}

		protected void Initialize()
		{
			// Rows are already registered on entry, so the column count and element names come
			// from the first row and the merges are then restored.
			if (RowCount > 0)
			{
				CellCount = Rows[0].Cells.Count();
				ParseMergeAttribute();

				var row = Rows[0];

				_rowElementName = row.NodeName;
				_cellElementName = row.Cells[0].NodeName;
			}
			else
			{
				// For an empty table, the factory supplies the allowed row and cell element names.
				// One row template with CellCount cells is built, _defaultRowCount copies are
				// appended to the XML, and the XML is parsed so the rows register. Nothing is
				// built if the schema names no row or no cell.
				var rowNames = Factory.GetExpectedChildNames(this, SchemaNodeDataTypes.TableRow);
				if (rowNames.Length > 0)
				{
					_rowElementName = rowNames[0];

					XmlNode rowTemplate = Factory.ConstructElementOrigin(_rowElementName);
					var cellNames = Factory.GetExpectedChildNames(rowTemplate, SchemaNodeDataTypes.TableCell);
					if (cellNames.Length > 0)
					{
						_cellElementName = cellNames[0];
						XmlNode cellTemplate = Factory.ConstructElementOrigin(_cellElementName);
						for (var c = 0; c < CellCount; c++)
							rowTemplate.AppendChild(cellTemplate.Clone());

						for (var c = 0; c < _defaultRowCount; c++)
							Origin.AppendChild(rowTemplate.Clone());

						ParseOrigin();
						OnChange();
					}
				}
			}
		}

		public TableCellDocumentElement GetCell(int rowIndex, int cellIndex)
		{
			// Returns null when either index is at or past its count.
			return rowIndex < RowCount && cellIndex < CellCount ? Rows[rowIndex].Cells[cellIndex] : null;
		}

		public void MergeCells(int rowIndex, int cellIndex, MergeDirection mergeDirection)
		{
			MergeCells(GetCell(rowIndex, cellIndex), mergeDirection);
		}
		public void MergeCells(int rowIndex, int cellIndex, int mergeDirection)
		{
			MergeCells(GetCell(rowIndex, cellIndex), (MergeDirection)mergeDirection);
		}
		public void MergeCells(TableCellDocumentElement sourceCell, int mergeDirection)
		{
			MergeCells(sourceCell, (MergeDirection)mergeDirection);
		}		
		public void MergeCells(TableCellDocumentElement sourceCell, MergeDirection mergeDirection)
		{
			// Cells of other tables and detached cells are ignored; a covered cell is first
			// replaced by its merge origin.
			if (sourceCell?.Row?.Table == this)
			{
				if (!sourceCell.IsMergeOrigin())
					sourceCell = GetCellByMergeId(sourceCell.MergeInfo.Id);

				var targetCell = FindMergeTarget(sourceCell, mergeDirection);

				if (targetCell != null)
				{
					switch (mergeDirection)
					{
						case MergeDirection.Up:
						case MergeDirection.Down:
							// Up swaps the pair so the upper block always absorbs the lower one.
							// Example: a one-row block (Height 0) merging down into a one-row
							// target gets Height 0 + 0 + 1 = 1.
							if (mergeDirection == MergeDirection.Up)
							{
								var t = sourceCell;
								sourceCell = targetCell;
								targetCell = t;
							}

							sourceCell.MergeInfo.Height += targetCell.MergeInfo.Height + 1;
							break;

						case MergeDirection.Right:
						case MergeDirection.Left:

							// Left swaps the pair so the left block always absorbs the right one,
							// adding the target's width plus its own column.
							if (mergeDirection == MergeDirection.Left)
							{
								var t = sourceCell;
								sourceCell = targetCell;
								targetCell = t;
							}

							sourceCell.MergeInfo.Width += targetCell.MergeInfo.Width + 1;
							break;
					}

					// The absorbed origin loses its span; RefreshMergeInfo then stamps the
					// enlarged block's id over all its cells.
					targetCell.MergeInfo.Width = 0;
					targetCell.MergeInfo.Height = 0;

					RefreshMergeInfo();
				}
			}
		}

		public void UnmergeCells(TableCellDocumentElement sourceCell)
		{
			if (sourceCell != null)
			{
				// Resolves any cell of a merged block to its origin and clears that origin's span,
				// so RefreshMergeInfo gives every freed cell its own id again.
				var cell = GetCellByMergeId(sourceCell.MergeInfo.Id);
				
				if (cell != null)
				{
					cell.MergeInfo.Width = 0;
					cell.MergeInfo.Height = 0;

					RefreshMergeInfo();
				}
			}
		}
		public void UnmergeCells(int rowIndex, int cellIndex)
		{
			UnmergeCells(GetCell(rowIndex, cellIndex));
		}

		/// <summary>
		/// Finds the block next to the source's whole span in the given direction, or returns null.
		/// The block must line up exactly: the same width for vertical merges, the same height for
		/// horizontal ones, and its origin in the source's column or row.
		/// </summary>
		private TableCellDocumentElement FindMergeTarget(TableCellDocumentElement sourceCell, MergeDirection mergeDirection)
		{
			TableCellDocumentElement result = null;

			if (sourceCell != null)
			{
				if (!sourceCell.IsMergeOrigin())
					sourceCell = GetCellByMergeId(sourceCell.MergeInfo.Id);

				var rowIndex = sourceCell.Row.Index;
				var cellIndex = sourceCell.Index;

				switch (mergeDirection)
				{
					case MergeDirection.Up:
					case MergeDirection.Down:

						// Down looks just past the span, so a source on row 1 with Height 2 checks
						// row 4; Up checks the row directly above.
						rowIndex += mergeDirection == MergeDirection.Up ? -1 : sourceCell.MergeInfo.Height + 1;

						if (rowIndex >= 0 && rowIndex < RowCount)
						{
							TableCellDocumentElement target = Rows[rowIndex].Cells[cellIndex];

							if (target.IsMergeOrigin())
							{
								if (target.MergeInfo.Width == sourceCell.MergeInfo.Width)
									result = target;
							}
							else
							{
								// A covered cell is resolved to its origin, which must start in
								// the same column as the source.
								target = GetCellByMergeId(target.MergeInfo.Id);

								if (target.Index == sourceCell.Index && target.MergeInfo.Width == sourceCell.MergeInfo.Width)
									result = target;
							}
						}

						break;

					case MergeDirection.Right:
					case MergeDirection.Left:

						// Right checks column Index + Width + 1; Left checks the column just
						// before.
						cellIndex += mergeDirection == MergeDirection.Left ? -1 : sourceCell.MergeInfo.Width + 1;

						if (cellIndex >= 0 && cellIndex < CellCount)
						{
							TableCellDocumentElement target = Rows[rowIndex].Cells[cellIndex];

							if (target.IsMergeOrigin())
							{
								if (target.MergeInfo.Height == sourceCell.MergeInfo.Height)
									result = target;
							}
							else
							{
								// A covered cell is resolved to its origin, which must start on
								// the source's row.
								target = GetCellByMergeId(target.MergeInfo.Id);

								if (target.Row.Index == rowIndex && target.MergeInfo.Height == sourceCell.MergeInfo.Height)
									result = target;
							}
						}

						break;
				}
			}

			return result;
		}

		public override void ClearChilds()
		{
			// Do nothing, because table childs (rows) must be created explicitly.
		}

		/// <summary>
		/// Places a row in Rows after the last table row that precedes it in Childs. Example: with
		/// rows at Index 0 and 1 before it, the row is inserted at 2. Rows after it keep their old
		/// Index until RefreshIndexes runs.
		/// </summary>
		public void RegisterRow(DocumentSchemaElement targetElement)
		{
			var targetRow = targetElement as TableRowDocumentElement;

			if (targetRow != null && targetRow.Table == this && !Rows.Contains(targetRow))
			{
				var targetIndex = -1;

				for (var c = 0; c < Childs.Count; c++)
				{
					var currentElement = Childs[c];

					if (currentElement == targetRow)
						break;

					if (currentElement.SchemaType.HasFlag(SchemaNodeDataTypes.TableRow))
						targetIndex = (currentElement as TableRowDocumentElement).Index;
				}

				_rows.Insert(targetIndex + 1, targetRow);

				targetRow.Index = targetIndex + 1;
			}
		}

		public override void RemoveChild(DocumentSchemaNode schemaNode)
		{
			var row = schemaNode as TableRowDocumentElement;
			if (row != null)
			{
				// Rows not in Rows are left alone, and the last remaining row is never removed.
				if (Rows.Contains(row) && RowCount > 1)
				{
					UnregisterRow(row);
					base.RemoveChild(schemaNode);
				}
			}
			else
			{
				base.RemoveChild(schemaNode);
			}
		}

		/// <summary>
		/// Takes a row out of Rows after repairing any merges it belongs to.
		/// </summary>
		public void UnregisterRow(DocumentSchemaElement targetElement)
		{
			var targetRow = targetElement as TableRowDocumentElement;

			if (targetRow != null && targetRow.Table == this)
			{
				var idCopy = -1;

				for (var c = 0; c < CellCount; c++)
				{
					var currentCell = targetRow.Cells[c];

					// A block starting on this row moves its origin to the cell below, one row
					// shorter and just as wide.
					if (targetRow.Index < RowCount - 1 && currentCell.IsMergeOrigin() && currentCell.MergeInfo.Height > 0)
					{
						var target = Rows[targetRow.Index + 1].Cells[c];

						target.MergeInfo.Height = currentCell.MergeInfo.Height - 1;
						target.MergeInfo.Width = currentCell.MergeInfo.Width;
					}

					// A block started on an earlier row shrinks by one row. idCopy stops a block
					// spanning several adjacent columns from shrinking once per column.
					if (!currentCell.IsMergeOrigin() && currentCell.MergeInfo.Id != idCopy)
					{
						var target = GetCellByMergeId(currentCell.MergeInfo.Id);

						if (target.Row.Index < currentCell.Row.Index)
						{
							target.MergeInfo.Height -= 1;
							idCopy = currentCell.MergeInfo.Id;
						}
					}
				}

				_rows.Remove(targetRow);
			}
		}

		/// <summary>
		/// Decodes a merge id as row * 100 + cell, so 203 gives row 2, cell 3. An id of -1 or an
		/// out-of-range position gives null.
		/// </summary>
		protected TableCellDocumentElement GetCellByMergeId(int mergeId)
		{
			if (mergeId != -1)
			{
				var rowIndex = Math.DivRem(mergeId, 100, out int cellIndex);

				if (rowIndex < RowCount && cellIndex < CellCount)
					return Rows[rowIndex].Cells[cellIndex];
			}

			return null;
		}

		protected void RefreshIndexes()
		{
			for (var r = 0; r < RowCount; r++)
			{
				var row = Rows[r];
				for (var c = 0; c < CellCount; c++)
					row.Cells[c].Index = c;

				row.Index = r;
			}
		}

		/// <summary>
		/// Rebuilds every merge id and writes the MergeMatrix attribute.
		/// </summary>
		protected void RefreshMergeInfo()
		{
			var mergeInfo = new Dictionary<string, object>();
			var rowInfoArray = new List<string>();

			// Clearing all ids to -1 first lets the row-major scan below tell unclaimed cells from
			// cells already covered by an earlier origin.
			for (var r = 0; r < RowCount; r++)
				for (var c = 0; c < CellCount; c++)
					Rows[r].Cells[c].MergeInfo.Id = -1;

			for (var r = 0; r < RowCount; r++)
			{
				var row = Rows[r];
				var cellInfoArray = new List<string>();

				rowInfoArray.Add(row.Uid);

				for (var c = 0; c < CellCount; c++)
				{
					var cell = row.Cells[c];

					if (cell.MergeInfo.Id == -1)
					{
						var mergeId = TableCellDocumentElement.CalculateMergeId(row, cell);

						// Stamps the origin's id over its (Height + 1) x (Width + 1) rectangle.
						for (var i = r; i <= r + cell.MergeInfo.Height; i++)
						{
							for (var j = c; j <= c + cell.MergeInfo.Width; j++)
							{
								Rows[i].Cells[j].MergeInfo.Id = mergeId;
							}
						}
					}

					cellInfoArray.Add(cell.MergeInfo.Id.ToString(CultureInfo.InvariantCulture));
				}

				mergeInfo[row.Uid] = cellInfoArray;
			}

			// The JSON maps each row Uid to that row's cell ids as strings. It adds "length" for
			// rows, "count" for columns and "array" for the row Uid order, which are the keys
			// ParseMergeAttribute reads.
			mergeInfo["length"] = RowCount;
			mergeInfo["count"] = CellCount;
			mergeInfo["array"] = rowInfoArray;

			SetAttribute("MergeMatrix", JsonConvert.SerializeObject(mergeInfo));
		}

		public void AddRow()
		{
			AddRow(RowCount);
		}

		public void AddRow(int rowIndex)
		{
			// When inserting inside the table, blocks that started above rowIndex and cover it
			// grow by one row so the new row falls inside them. Appending at RowCount skips this
			// step.
			if (rowIndex < RowCount)
			{
				var idCopy = -1;

				for (var c = 0; c < CellCount; c++)
				{
					var modelCell = Rows[rowIndex].Cells[c];

					if (!modelCell.IsMergeOrigin() && modelCell.MergeInfo.Id != idCopy)
					{
						var source = GetCellByMergeId(modelCell.MergeInfo.Id);

						if (source.Row.Index < modelCell.Row.Index)
						{
							source.MergeInfo.Height += 1;
							idCopy = modelCell.MergeInfo.Id;
						}
					}
				}
			}

			// The new row is built from the stored element names with CellCount cells.
			XmlNode rowTemplate = Factory.ConstructElementOrigin(_rowElementName);
			XmlNode cellTemplate = Factory.ConstructElementOrigin(_cellElementName);
			for (var c = 0; c < CellCount; c++)
				rowTemplate.AppendChild(cellTemplate.Clone());

			InsertChild(Factory.NewElement(rowTemplate), rowIndex);
		}

		public void AddColumn()
		{
			AddColumn(CellCount);
		}
		public void AddColumn(int columnIndex)
		{
			// Blocks that started left of columnIndex and cover it grow by one column, once per
			// block.
			if (columnIndex < CellCount)
			{
				var idCopy = -1;

				for (var r = 0; r < RowCount; r++)
				{
					var modelCell = Rows[r].Cells[columnIndex];

					if (!modelCell.IsMergeOrigin() && modelCell.MergeInfo.Id != idCopy)
					{
						var source = GetCellByMergeId(modelCell.MergeInfo.Id);

						if (source.Index < modelCell.Index)
						{
							source.MergeInfo.Width += 1;
							idCopy = modelCell.MergeInfo.Id;
						}
					}
				}
			}

			var colmnTemplate = (TableCellDocumentElement)Factory.NewElement(_cellElementName);

			for (var r = 0; r < RowCount; r++)
			{
				// Each row gets its own clone of one template cell at the same position.
				Rows[r].InsertChild(colmnTemplate.Clone(), columnIndex);
			}

			// CellCount is raised before OnChange so the refresh walks the new column.
			CellCount += 1;
			OnChange();
		}

		public void RemoveRow()
		{
			// Goes through RemoveChild, so the last row is kept.
			RemoveChild(Rows[RowCount - 1]);
		}
		public void RemoveRow(int rowIndex)
		{
			if (rowIndex >= 0 && rowIndex < RowCount)
				RemoveChild(Rows[rowIndex]);
		}

		public void RemoveColumn()
		{
			RemoveColumn(CellCount - 1);
		}
		public void RemoveColumn(int columnIndex)
		{
			if (columnIndex < CellCount)
			{
				var idCopy = -1;

				for (var r = 0; r < RowCount; r++)
				{
					var row = Rows[r];
					var currentCell = row.Cells[columnIndex];

					// Mirrors UnregisterRow. A block starting in this column passes its origin to
					// the cell on its right, one column narrower, and a block started further left
					// narrows by one column.
					if (columnIndex < CellCount - 1 && currentCell.IsMergeOrigin() && currentCell.MergeInfo.Width > 0)
					{
						var target = row.Cells[columnIndex + 1];

						target.MergeInfo.Width = currentCell.MergeInfo.Width - 1;
						target.MergeInfo.Height = currentCell.MergeInfo.Height;
					}

					if (!currentCell.IsMergeOrigin() && currentCell.MergeInfo.Id != idCopy)
					{
						var target = GetCellByMergeId(currentCell.MergeInfo.Id);

						if (target.Index < currentCell.Index)
						{
							target.MergeInfo.Width -= 1;
							idCopy = currentCell.MergeInfo.Id;
						}
					}
				}
			}

			for (var r = 0; r < RowCount; r++)
			{
				var row = Rows[r];
				row.RemoveChild(row.Cells[columnIndex]);
			}

			CellCount -= 1;
			OnChange();
		}

		public override void OnChange()
		{
			// Skipped while parsing. Indexes are renumbered before the merge ids are rebuilt from
			// each row and cell.
			if (IsParsing == false)
			{
				RefreshIndexes();
				RefreshMergeInfo();
			}
		}

		/// <summary>
		/// Restores merge spans from the stored MergeMatrix, or writes a fresh one when the
		/// attribute is missing or empty.
		/// </summary>
		private void ParseMergeAttribute()
		{
			var mergeMatrixAttribute = Origin.Attributes["MergeMatrix"];

			if (mergeMatrixAttribute != null && string.IsNullOrEmpty(mergeMatrixAttribute.Value) == false)
			{
				MergeMatrixInfo = mergeMatrixAttribute.Value;

				var mergeMatrix = ComplexObjectJsonDeserializer.Deserialize(MergeMatrixInfo);
				// The (int)(long) unboxing only succeeds if the deserializer returns these numbers
				// boxed as long.
				_defaultRowCount = (int)(long)mergeMatrix["length"];
				CellCount = (int)(long)mergeMatrix["count"];

				// Spans are restored only when the stored row count matches the rows present;
				// otherwise cells keep their current MergeInfo.
				if (_defaultRowCount == Rows.Count)
				{
					var rowsUid = ((List<object>)mergeMatrix["array"]).ConvertAll(input => input.ToString());
					var mergeMatrixList = new List<List<string>>();

					foreach (string item in rowsUid)
					{
						var mergeList = ((List<object>)mergeMatrix[item]).ConvertAll(input => input.ToString());
						mergeMatrixList.Add(mergeList);
					}

					for (var r = 0; r < rowsUid.Count; r++)
					{
						var row = Rows[r];
						var colsId = mergeMatrixList[r];

						if (row.IsValid())
						{
							for (var c = 0; c < CellCount; c++)
							{
								var cell = row.Cells[c];

								// Extends right while neighbouring cells carry the same stored id,
								// then down while the next valid row has that id in this column.
								// Example: stored ids "5","5","7" on row 0 give the first cell
								// Width 1.
								if (cell.IsMergeOrigin())
								{
									var id = colsId[c];
									var newInfoId = TableCellDocumentElement.CalculateMergeId(row, row.Cells[c]);
									var maximumHorizontalMergeVal = c + 1;
									var maximumVerticalMergeVal = r + 1;
									var width = 0;
									var height = 0;

									while (maximumHorizontalMergeVal < CellCount && colsId[maximumHorizontalMergeVal] == id)
									{
										row.Cells[maximumHorizontalMergeVal].MergeInfo.Id = newInfoId;
										maximumHorizontalMergeVal += 1;
										width += 1;
									}

									while (maximumVerticalMergeVal < _defaultRowCount)
									{
										var rowToCheck = Rows[maximumVerticalMergeVal];

										if (rowToCheck.IsValid() == false || mergeMatrixList[maximumVerticalMergeVal][c] != id)
											break;

										for (var cellExt = c; cellExt < maximumHorizontalMergeVal; cellExt++)
											rowToCheck.Cells[cellExt].MergeInfo.Id = newInfoId;

										height += 1;
										maximumVerticalMergeVal += 1;
									}

									// Spans are written only for real merges, leaving single cells
									// untouched.
									if (width > 0 || height > 0)
									{
										cell.MergeInfo.Width = width;
										cell.MergeInfo.Height = height;
									}
								}
							}
						}
					}
				}
			} 
			else 
			{
				RefreshMergeInfo();
			}
		}
	}
}
