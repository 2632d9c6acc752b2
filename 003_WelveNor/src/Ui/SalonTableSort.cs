/*
 * Orders tables by their number text and lays child controls out in a uniform scrolling grid.
 * CompareNumbers compares two numbers as integers when both parse. Otherwise it compares them as
 * case-insensitive ordinal text, with an empty or null value first. ByNumber applies this through
 * a single shared comparer. The grid panel recomputes every child's size and position in Relayout,
 * which runs on each add, remove and resize. It then sets AutoScrollMinSize so the scroll range
 * covers every row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    internal static class SalonTableSort
    {
        public static IEnumerable<TableInfo> ByNumber(IEnumerable<TableInfo> tables)
        {
            // OrderBy is a stable sort and is deferred: the comparison runs only when the result
            // is enumerated.
            return tables.OrderBy(t => t, TableNumberComparer.Instance);
        }

        public static int CompareNumbers(string a, string b)
        {
            // Values equal ignoring case, including two nulls, compare equal before any parsing.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.IsNullOrEmpty(a)) return -1;
            if (string.IsNullOrEmpty(b)) return 1;

            int ia, ib;
            // Example: "2" vs "10" both parse, so 2 sorts before 10. "2" vs "10A" falls back to
            // text, so "10A" sorts first because '1' < '2'. Trim lets " 7" parse.
            if (int.TryParse(a.Trim(), out ia) && int.TryParse(b.Trim(), out ib))
                return ia.CompareTo(ib);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class TableNumberComparer : IComparer<TableInfo>
        {
            public static readonly TableNumberComparer Instance = new TableNumberComparer();
            public int Compare(TableInfo x, TableInfo y)
            {
                if (ReferenceEquals(x, y)) return 0;
                // Null tables sort before every non-null table.
                if (x == null) return -1;
                if (y == null) return 1;
                return SalonTableSort.CompareNumbers(x.Number, y.Number);
            }
        }
    }

    /// <summary>Grilla de celdas uniformes, con scroll.</summary>
    public sealed class SalonTablesGridPanel : Panel
    {
        private const int CellGap = 4;
        private const int GridRowHeight = 36;
        public SalonTablesGridPanel()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
            BackColor = TelrevioTheme.CanvasBg;
            Padding = new Padding(4, 2, 4, 4);
            DoubleBuffered = true;
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control != null)
                e.Control.Anchor = AnchorStyles.None;
            Relayout();
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            base.OnControlRemoved(e);
            Relayout();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        public void Relayout()
        {
            var list = new List<Control>();
            foreach (Control c in Controls)
                list.Add(c);
            if (list.Count == 0)
            {
                // With no children the scroll range is reset.
                AutoScrollMinSize = Size.Empty;
                return;
            }

            int usableW = Math.Max(GridRowHeight, ClientSize.Width - Padding.Horizontal);
            int minCell = 52;
            // Example: usable width 300 gives cols = 304/56 = 5 and cellW = (300-16)/5 = 56.
            int cols = Math.Max(1, (usableW + CellGap) / (minCell + CellGap));
            int cellW = Math.Max(GridRowHeight, (usableW - (cols - 1) * CellGap) / cols);
            // Children are placed in view coordinates: DisplayRectangle starts at the padding
            // corner and moves up and left by the scroll offset.
            var origin = DisplayRectangle.Location;

            for (int i = 0; i < list.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                var c = list[i];
                var tile = c as TableTileControl;
                // Margins come out of the cell width. Tiles take the width through
                // ApplyGridCellWidth, and other controls get Width set directly.
                int cw = cellW - c.Margin.Horizontal;
                if (tile != null)
                    tile.ApplyGridCellWidth(cw);
                else
                    c.Width = cw;
                c.Height = GridRowHeight;
                // Rows step by 36+4 plus the vertical margin, and AutoScrollMinSize counts the
                // same margin. Keep the two formulas in step when changing spacing.
                c.Location = new Point(
                    origin.X + col * (cellW + CellGap) + c.Margin.Left,
                    origin.Y + row * (GridRowHeight + CellGap + c.Margin.Vertical) + c.Margin.Top);
            }

            // Ceiling division: 11 children in 5 columns gives 3 rows.
            int rows = (list.Count + cols - 1) / cols;
            // Width 0 means no horizontal scrolling. Row height uses the largest vertical margin
            // among the children.
            AutoScrollMinSize = new Size(0, Padding.Vertical + rows * (GridRowHeight + CellGap + list.Max(c => c.Margin.Vertical)));
        }
    }
}
