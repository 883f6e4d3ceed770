/*
 * Provides a check box column for a DataGridView whose cells can draw their check box greyed out.
 * The column installs a custom cell as its template, and the grid makes its cells from that
 * template through Clone, which carries the per-cell Enabled flag across. At paint time each cell
 * draws its own background and border, then a centred check box. The flag and the cell value
 * together choose the check box state.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace VelsaLin.Control
{
    public class DataGridViewDisableCheckBoxColumn : DataGridViewCheckBoxColumn
    {
        public DataGridViewDisableCheckBoxColumn()
        {
            // Cells in this column are copies of this template, so they get the Enabled override
            // and custom painting.
            CellTemplate = new DataGridViewDisableCheckBoxCell();
        }
    }

    public class DataGridViewDisableCheckBoxCell : DataGridViewCheckBoxCell
    {
        /// <summary>
        /// Defaults to false, so a cell whose Enabled was never set paints as disabled.
        /// </summary>
        bool enabledValue;
        public bool Enabled
        {
            get { return enabledValue; }
            set { enabledValue = value; }
        }
        /// <summary>
        /// base.Clone copies only the base cell's properties, so the flag is copied here; without
        /// this line, cells made from the template would lose their Enabled value.
        /// </summary>
        public override object Clone()
        {
            DataGridViewDisableCheckBoxCell cell =
                (DataGridViewDisableCheckBoxCell)base.Clone();
            cell.Enabled = this.Enabled;
            return cell;
        }
        /// <summary>
        /// Draws everything itself without calling base.Paint: first the background in the style's
        /// BackColor, then the border, then the check box.
        /// </summary>
        protected override void Paint(
            Graphics graphics,
            Rectangle clipBounds,
            Rectangle cellBounds,
            int rowIndex,
            DataGridViewElementStates elementState,
            object value, object formattedValue,
            string errorText,
            DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle,
            DataGridViewPaintParts paintParts)
        {
            SolidBrush cellBackground =
                new SolidBrush(cellStyle.BackColor);
            graphics.FillRectangle(cellBackground, cellBounds);
            cellBackground.Dispose();
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle,
                advancedBorderStyle);

            Rectangle buttonArea = cellBounds;
            Rectangle buttonAdjustment =
            this.BorderWidths(advancedBorderStyle);
            buttonArea.X += buttonAdjustment.X;
            buttonArea.Y += buttonAdjustment.Y;
            buttonArea.Height -= buttonAdjustment.Height;
            buttonArea.Width -= buttonAdjustment.Width;
            // Offsets the check box 7 pixels left and up from the cell centre; for a cell at (0,0)
            // sized 100×30, it is drawn at (43,8).
            Point point = new Point(
                cellBounds.X + (cellBounds.Width / 2) - 7,
                cellBounds.Y + (cellBounds.Height / 2) - 7);
            // Convert.ToBoolean turns null into false, so an empty cell draws unchecked; so does
            // a database null.
            if (enabledValue)
                CheckBoxRenderer.DrawCheckBox(graphics, point, (!Convert.IsDBNull(value) && Convert.ToBoolean(value)) ? (System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal) : (System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal));
            else
                CheckBoxRenderer.DrawCheckBox(graphics, point, (!Convert.IsDBNull(value) && Convert.ToBoolean(value)) ? (System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled) : (System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled));
        }
    }
}
