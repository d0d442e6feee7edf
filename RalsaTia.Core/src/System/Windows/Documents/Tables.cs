/*
 * Provides the table part of the flow-document tree. A table holds column definitions and row
 * groups, a row group holds rows, a row holds cells, and a cell holds blocks. Upward accessors
 * cast Parent to the expected container type and return null otherwise. Copying follows the same
 * pattern as the other elements. CreateInstanceCore makes an empty instance, and CopyContentTo
 * copies the plain settings and adds clones of every child.
 */
namespace System.Windows.Documents
{
    public sealed class Table : Block
    {
        public static readonly DependencyProperty CellSpacingProperty =
            DependencyProperty.Register("CellSpacing", typeof(double), 0d, false);

        /// <summary>
        /// Shares the paragraph's default bottom margin, which DefaultValueFor below returns for
        /// MarginProperty.
        /// </summary>
        internal static readonly Thickness DefaultMargin = Paragraph.DefaultMargin;

        public Table()
        {
            // Both collections are created with the table as owner before any content can be
            // added.
            Columns = new TableColumnCollection(this);
            RowGroups = new TableRowGroupCollection(this);
        }

        public TableColumnCollection Columns { get; }

        public TableRowGroupCollection RowGroups { get; }

        public double CellSpacing
        {
            get { return this.Get<double>(CellSpacingProperty); }
            set { SetValue(CellSpacingProperty, value); }
        }

        protected internal override object DefaultValueFor(DependencyProperty dp)
        {
            if (dp != Block.MarginProperty)
            {
                return base.DefaultValueFor(dp);
            }
            return DefaultMargin;
        }

        protected override TextElement CreateInstanceCore()
        {
            return new Table();
        }

        protected override void CopyContentTo(TextElement target)
        {
            base.CopyContentTo(target);
            Table copy = (Table)target;
            // Columns and then row groups are cloned in their existing order.
            foreach (TableColumn column in Columns)
            {
                copy.Columns.Add((TableColumn)column.Clone());
            }
            foreach (TableRowGroup rowGroup in RowGroups)
            {
                copy.RowGroups.Add((TableRowGroup)rowGroup.Clone());
            }
        }
    }

    public sealed class TableColumn : TextElement
    {
        public TableColumn()
        {
        }

        /// <summary>
        /// Defaults to GridLength.Auto. Because GridLength is a struct, CopyContentTo copies the
        /// value directly.
        /// </summary>
        public GridLength Width { get; set; } = GridLength.Auto;

        protected override TextElement CreateInstanceCore()
        {
            return new TableColumn();
        }

        protected override void CopyContentTo(TextElement target)
        {
            ((TableColumn)target).Width = Width;
        }
    }

    public sealed class TableRowGroup : TextElement
    {
        public TableRowGroup()
        {
            Rows = new TableRowCollection(this);
        }

        public TableRowCollection Rows { get; }

        public Table Table
        {
            // Null when the group has no parent or its parent is not a Table; TableRow.RowGroup
            // and TableCell.Row follow the same rule.
            get { return Parent as Table; }
        }

        protected override TextElement CreateInstanceCore()
        {
            return new TableRowGroup();
        }

        protected override void CopyContentTo(TextElement target)
        {
            TableRowGroup copy = (TableRowGroup)target;
            foreach (TableRow row in Rows)
            {
                copy.Rows.Add((TableRow)row.Clone());
            }
        }
    }

    public sealed class TableRow : TextElement
    {
        public TableRow()
        {
            Cells = new TableCellCollection(this);
        }

        public TableCellCollection Cells { get; }

        public TableRowGroup RowGroup
        {
            get { return Parent as TableRowGroup; }
        }

        protected override TextElement CreateInstanceCore()
        {
            return new TableRow();
        }

        protected override void CopyContentTo(TextElement target)
        {
            TableRow copy = (TableRow)target;
            foreach (TableCell cell in Cells)
            {
                copy.Cells.Add((TableCell)cell.Clone());
            }
        }
    }

    public sealed class TableCell : TextElement
    {
        public TableCell()
        {
            Blocks = new BlockCollection(this);
        }

        public TableCell(Block block) : this()
        {
            Blocks.Add(block);
        }

        /// <summary>
        /// Both spans default to 1, meaning one column and one row. They are plain properties, so
        /// CopyContentTo copies them explicitly.
        /// </summary>
        public int ColumnSpan { get; set; } = 1;

        public int RowSpan { get; set; } = 1;

        public BlockCollection Blocks { get; }

        /// <summary>
        /// Padding, border, alignment and line height reuse Block's property keys, even though
        /// TableCell is not a Block.
        /// </summary>
        public Thickness Padding
        {
            get { return this.Get<Thickness>(Block.PaddingProperty); }
            set { SetValue(Block.PaddingProperty, value); }
        }

        public System.Windows.Media.Brush BorderBrush
        {
            // The as-cast returns null while no border brush is set.
            get { return GetValue(Block.BorderBrushProperty) as System.Windows.Media.Brush; }
            set { SetValue(Block.BorderBrushProperty, value); }
        }

        public Thickness BorderThickness
        {
            get { return this.Get<Thickness>(Block.BorderThicknessProperty); }
            set { SetValue(Block.BorderThicknessProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return this.Get<TextAlignment>(Block.TextAlignmentProperty); }
            set { SetValue(Block.TextAlignmentProperty, value); }
        }

        public double LineHeight
        {
            get { return this.Get<double>(Block.LineHeightProperty); }
            set { SetValue(Block.LineHeightProperty, value); }
        }

        public TableRow Row
        {
            get { return Parent as TableRow; }
        }

        protected override TextElement CreateInstanceCore()
        {
            return new TableCell();
        }

        protected override void CopyContentTo(TextElement target)
        {
            TableCell copy = (TableCell)target;
            copy.ColumnSpan = ColumnSpan;
            copy.RowSpan = RowSpan;
            foreach (Block block in Blocks)
            {
                copy.Blocks.Add((Block)block.Clone());
            }
        }
    }
}
