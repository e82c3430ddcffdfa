/*
 * A table cell that tracks its owning row and its index the same way list items track their list:
 * setting Parent finds the nearest row ancestor and re-registers with it when it changes. Each
 * cell also carries merge info. A merge id encodes row index × 100 + cell index, and a cell counts
 * as a merge origin when it is not merged or when its merge id matches its own position.
 */
using System;
using System.Xml;

namespace Aras.TDF.Base
{
    public class TableCellMergeInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// The defaults are width 0, height 0 and id -1, where -1 means not merged.
        /// </summary>
        public TableCellMergeInfo() : this (0, 0, -1)
        {}
        public TableCellMergeInfo(int widthValue, int heightValue, int mergeId)
        {
            Width = widthValue;
            Height = heightValue;
            Id = mergeId;
        }
    }
    public class TableCellDocumentElement : DocumentSchemaElement
    {

        #region Properties

        public TableRowDocumentElement Row { get; set; }
        public TableCellMergeInfo MergeInfo { get; set; }
        /// <summary>
        /// Stays -1 until a row registers the cell.
        /// </summary>
        public int Index { get; set; } = -1;

        public override DocumentSchemaElement Parent
        {
            get { return base.Parent; }

            set
            {
                base.Parent = value;
                TableRowDocumentElement newParent = FindOwner();
                // The cell re-registers only when the owning row changes, so its Index is
                // otherwise kept.
                if (newParent != Row)
                {
                    Row?.UnregisterCell(this);
                    Row = newParent;
                    newParent?.RegisterCell(this);
                }
            }
        }

        #endregion

        #region Constructors

        public TableCellDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
            : base(factory, elementOrigin)
        {
            MergeInfo = new TableCellMergeInfo();
        }

        #endregion

        #region Methods

        private TableRowDocumentElement FindOwner()
        {
            DocumentSchemaElement parent = Parent;
            while (parent != null && !parent.SchemaType.HasFlag(SchemaNodeDataTypes.TableRow))
            {
                parent = parent.Parent;
            }
            return parent as TableRowDocumentElement;
        }

        public static int CalculateMergeId(TableRowDocumentElement rowElement, TableCellDocumentElement cellElement)
        {
            // Row 2, cell 3 gives 203. A null row or cell gives -1. The encoding is unambiguous
            // only while cell indexes stay below 100.
            return rowElement != null && cellElement != null? rowElement.Index*100 + cellElement.Index : -1;
        }

        public bool IsMergeOrigin()
        {
            // A cell covered by a merge holds the origin cell's id, which differs from the id of
            // its own position, so it returns false.
            return MergeInfo.Id == -1 || MergeInfo.Id == CalculateMergeId(Row, this);
        }

        #endregion
    }
}
