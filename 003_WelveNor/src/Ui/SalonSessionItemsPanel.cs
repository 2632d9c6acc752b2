/*
 * Shows a table session's items as a scrollable, hand-drawn list in three groups (unsent, in the
 * kitchen, paid or cancelled), with a tick box on unpaid rows. SetItems rebuilds a flat row list
 * only when the items' fingerprint changes. Painting, mouse hit-testing and scroll sizing all walk
 * that same list using the fixed header and row heights. Ticked ids live in a case-insensitive set
 * that SyncChecks reconciles with each new item list, and GetCheckedUnpaidIds reads them back in
 * display order. The static helper maps kitchen status strings to badge labels and colours and
 * detects cancellation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>Ítems de sesión de mesa — desglose por grupos (sin enviar / en cocina / pagados).</summary>
    public sealed class SalonSessionItemsPanel : Panel
    {
        /// <summary>
        /// OnPaint, HitTestRow and UpdateScrollSize each sum these same heights, so a change here
        /// moves drawing, clicking and scrolling together.
        /// </summary>
        private const int GroupHeaderH = 26;
        private const int RowH = 38;
        /// <summary>
        /// At a y offset of 11 the 16 px box sits centred in the 38 px row: (38 - 16) / 2 = 11.
        /// </summary>
        private const int CheckSize = 16;

        /// <summary>
        /// A header has IsGroupHeader set and Item null, and an item row has Item set;
        /// GetCheckedUnpaidIds and SelectAllUnpaid skip headers by their null Item.
        /// </summary>
        private sealed class RowEntry
        {
            public bool IsGroupHeader;
            public string GroupTitle;
            public Color GroupTone;
            public TableSessionItemInfo Item;
        }

        /// <summary>
        /// Headers and items in display order, rebuilt only by SetItems and read by paint, hit-test
        /// and scroll sizing.
        /// </summary>
        private readonly List<RowEntry> _rows = new List<RowEntry>();
        /// <summary>
        /// Ids are compared case-insensitively; after each SetItems that runs a rebuild, the set
        /// holds only unpaid, non-cancelled ids of the current list.
        /// </summary>
        private readonly HashSet<string> _checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The unpaid id set seen at the last reconcile; SyncChecks compares against it to decide
        /// between keeping the user's ticks and re-ticking everything.
        /// </summary>
        private List<string> _knownUnpaidIds = new List<string>();
        /// <summary>
        /// Fingerprint of the last list that SetItems rebuilt from; an equal fingerprint skips the
        /// rebuild.
        /// </summary>
        private string _itemsFingerprint = string.Empty;

        /// <summary>
        /// Raised after a tick toggle or SelectAllUnpaid; SetItems and ResetChecks change ticks
        /// without raising it.
        /// </summary>
        public event EventHandler SelectionChanged;

        public SalonSessionItemsPanel()
        {
            Dock = DockStyle.Fill;
            // Rows are drawn by hand, so AutoScroll only supplies the scroll bar and
            // AutoScrollPosition; the scrollable height comes from AutoScrollMinSize.
            AutoScroll = true;
            BackColor = Color.FromArgb(255, 253, 248);
            DoubleBuffered = true;
            // Every row's position depends on the scroll offset, so each scroll repaints the whole
            // surface.
            Scroll += (_, __) => Invalidate();
        }

        public void SetItems(IList<TableSessionItemInfo> items)
        {
            // An unchanged fingerprint returns before anything is touched, so repeated calls with
            // the same items keep the ticks and do no repaint.
            var fp = SalonViewFingerprint.ComputeSessionItems(items);
            if (string.Equals(fp, _itemsFingerprint, StringComparison.Ordinal))
                return;
            _itemsFingerprint = fp;

            _rows.Clear();
            var allItems = items ?? new List<TableSessionItemInfo>();

            // A cancelled item goes to the last group whatever its pending flag, so a cancelled
            // unsent item is listed as closed; the three filters never place one item in two
            // groups.
            var sinEnviar = allItems.Where(i => !i.IsPaid && i.IsPendingKitchen && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus)).ToList();
            var enCocina = allItems.Where(i => !i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus) && !i.IsPendingKitchen).ToList();
            var pagados = allItems.Where(i => i.IsPaid || SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus)).ToList();

            // Group order sets display order, which GetCheckedUnpaidIds and HitTestRow follow.
            AddGroup("Sin enviar", sinEnviar, Color.FromArgb(146, 64, 14));
            AddGroup("En cocina", enCocina, Color.FromArgb(12, 74, 110));
            AddGroup("Pagados / cerrados", pagados, TelrevioTheme.TextMuted);

            // The rows must exist first, because SyncChecks is followed by scroll sizing from
            // them.
            SyncChecks(allItems);
            UpdateScrollSize();
            Invalidate();
        }

        private void SyncChecks(IList<TableSessionItemInfo> list)
        {
            var unpaidIds = new List<string>();
            foreach (var i in list)
            {
                // Ticks are keyed by id, so items with an empty id can never be ticked.
                if (!i.IsPaid && !SalonSessionKitchenStatus.IsCancelled(i.KitchenStatus) && !string.IsNullOrEmpty(i.Id))
                    unpaidIds.Add(i.Id);
            }

            // A changed set, such as a new item C beside A and B, re-ticks A, B and C and drops
            // any untick the user made; an unchanged set keeps the user's choices.
            if (!SameIdSet(_knownUnpaidIds, unpaidIds))
            {
                _checked.Clear();
                foreach (var id in unpaidIds)
                    _checked.Add(id);
                _knownUnpaidIds = new List<string>(unpaidIds);
            }
            else
            {
                // Same set: only ticks whose id is no longer an unpaid, non-cancelled id are
                // pruned.
                _checked.RemoveWhere(id => !new HashSet<string>(unpaidIds, StringComparer.OrdinalIgnoreCase).Contains(id));
            }
        }

        private static bool SameIdSet(IList<string> left, IList<string> right)
        {
            if (left == null || right == null) return left == right;
            // Counts are compared on the lists as given, repeats included, before membership of
            // each left id is checked case-insensitively.
            if (left.Count != right.Count) return false;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in right) set.Add(id);
            foreach (var id in left)
            {
                if (!set.Contains(id)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns ids in display order (unsent, kitchen, paid), not in tick order; a paid or
        /// cancelled row is skipped even if its id is still in _checked.
        /// </summary>
        public List<string> GetCheckedUnpaidIds()
        {
            var ids = new List<string>();
            foreach (var row in _rows)
            {
                // Header rows have no Item, and empty ids cannot be ticked, so both are skipped.
                if (row.Item == null || row.Item.IsPaid || SalonSessionKitchenStatus.IsCancelled(row.Item.KitchenStatus) ||
                    string.IsNullOrEmpty(row.Item.Id))
                    continue;
                if (_checked.Contains(row.Item.Id))
                    ids.Add(row.Item.Id);
            }
            return ids;
        }

        public void SelectAllUnpaid()
        {
            // Ticks are rebuilt from the displayed rows, so any stale id is dropped.
            _checked.Clear();
            foreach (var row in _rows)
            {
                if (row.Item != null && !row.Item.IsPaid &&
                    !SalonSessionKitchenStatus.IsCancelled(row.Item.KitchenStatus) &&
                    !string.IsNullOrEmpty(row.Item.Id))
                    _checked.Add(row.Item.Id);
            }
            // Recording the current unpaid set makes the next SetItems with the same items take
            // the keep-ticks branch of SyncChecks.
            _knownUnpaidIds = CollectUnpaidIds();
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private List<string> CollectUnpaidIds()
        {
            var ids = new List<string>();
            foreach (var row in _rows)
            {
                if (row.Item != null && !row.Item.IsPaid && !SalonSessionKitchenStatus.IsCancelled(row.Item.KitchenStatus) &&
                    !string.IsNullOrEmpty(row.Item.Id))
                    ids.Add(row.Item.Id);
            }
            return ids;
        }

        /// <summary>
        /// Clearing the fingerprint to null, which no list gives (an empty one gives string.Empty),
        /// makes the next SetItems rebuild and, because _knownUnpaidIds is now empty, re-tick every
        /// unpaid item (unless there are none).
        /// </summary>
        public void ResetChecks()
        {
            // Neither Invalidate nor SelectionChanged is called here.
            _checked.Clear();
            _knownUnpaidIds.Clear();
            _itemsFingerprint = null;
        }

        private void AddGroup(string title, IList<TableSessionItemInfo> items, Color tone)
        {
            // An empty group adds no header, so only groups with items appear.
            if (items == null || items.Count == 0)
                return;
            // The title carries the count, e.g. "Sin enviar · 3".
            _rows.Add(new RowEntry
            {
                IsGroupHeader = true,
                GroupTitle = title + " · " + items.Count,
                GroupTone = tone,
            });
            foreach (var item in items)
                _rows.Add(new RowEntry { Item = item });
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the cancelled-row branch below reaches base.OnMouseDown; every other click,
            // other buttons included, returns without it, so MouseDown subscribers see only those.
            if (e.Button != MouseButtons.Left) return;
            var row = HitTestRow(e.Y);
            // Headers and blank space below the last row hit-test to null; paid rows have no tick
            // box and ignore clicks.
            if (row == null || row.Item == null || row.Item.IsPaid)
                return;
            // The left 32 px cover the tick box, drawn from x 8 to 24, and toggle any unpaid row
            // clicked there.
            if (e.X <= 32)
            {
                ToggleCheck(row.Item.Id);
                return;
            }
            // Elsewhere the whole row acts as the tick box for non-cancelled items.
            if (!row.Item.IsPaid && !SalonSessionKitchenStatus.IsCancelled(row.Item.KitchenStatus))
                ToggleCheck(row.Item.Id);
            else
                base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TelrevioTheme.PrepareGraphics(g);
            g.Clear(BackColor);

            // The three placeholder lines sit at offsets 0, 22 and 48 inside a 72 px block centred
            // on half the panel height.
            if (_rows.Count == 0)
            {
                var ph = new Rectangle(12, Height / 2 - 36, Width - 24, 72);
                TextRenderer.DrawText(g, "Sin ítems en la cuenta", TelrevioTheme.UiFont(9f, FontStyle.Bold),
                    new Rectangle(ph.X, ph.Y, ph.Width, 18), TelrevioTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "Usá + o F8 en el menú", TelrevioTheme.UiFont(8f),
                    new Rectangle(ph.X, ph.Y + 22, ph.Width, 32), TelrevioTheme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, "Click fila = cobro parcial", TelrevioTheme.UiFont(7.5f),
                    new Rectangle(ph.X, ph.Y + 48, ph.Width, 18), TelrevioTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter);
                return;
            }

            // AutoScrollPosition.Y is zero or negative; scrolled down 100 px, drawing starts at
            // -100, so a first header spanning -100 to -74 is skipped.
            int y = AutoScrollPosition.Y;
            foreach (var row in _rows)
            {
                if (row.IsGroupHeader)
                {
                    var gh = new Rectangle(0, y, Width, GroupHeaderH);
                    // Only rows touching the visible band are painted, but y advances for every
                    // row so later rows keep their place.
                    if (gh.Bottom >= 0 && gh.Top <= Height)
                        PaintGroupHeader(g, row, gh);
                    y += GroupHeaderH;
                    continue;
                }

                var rect = new Rectangle(0, y, Width, RowH);
                if (rect.Bottom >= 0 && rect.Top <= Height)
                    PaintItemRow(g, row, rect);
                y += RowH;
            }
        }

        private void PaintGroupHeader(Graphics g, RowEntry row, Rectangle rect)
        {
            TextRenderer.DrawText(g, row.GroupTitle.ToUpperInvariant(),
                TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
                new Rectangle(10, rect.Y, rect.Width - 12, rect.Height), row.GroupTone,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void PaintItemRow(Graphics g, RowEntry row, Rectangle rect)
        {
            var item = row.Item;
            bool paid = item.IsPaid;
            bool check = false;
            // Paid rows never show as ticked, even if their id is still in the set.
            if (!paid)
                check = _checked.Contains(item.Id);

            if (check)
                using (var sel = new SolidBrush(Color.FromArgb(236, 253, 245)))
                    g.FillRectangle(sel, rect);

            // Cancelled but unpaid rows still get a box; only paid rows drop it and start their
            // text at x 8 instead of 28.
            if (!paid)
                PaintCheckbox(g, new Rectangle(8, rect.Y + 11, CheckSize, CheckSize), check);

            int leftX = paid ? 8 : 28;
            // A zero or negative quantity is shown as 1×.
            string mult = (item.Quantity > 0 ? item.Quantity : 1) + "×";
            int multW = TextRenderer.MeasureText(mult, TelrevioTheme.UiFont(8.5f, FontStyle.Bold)).Width + 4;
            TextRenderer.DrawText(g, mult, TelrevioTheme.UiFont(8.5f, FontStyle.Bold),
                new Rectangle(leftX, rect.Y, multW, RowH), TelrevioTheme.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            string name = item.Name ?? "—";
            // The name box keeps 110 px on the right for badge and subtotal; with width 300, leftX
            // 28 and a 20 px multiplier it spans 48 to 190.
            TextRenderer.DrawText(g, name, TelrevioTheme.UiFont(8.5f, FontStyle.Bold),
                new Rectangle(leftX + multW, rect.Y, rect.Width - leftX - multW - 110, RowH),
                paid ? TelrevioTheme.TextMuted : TelrevioTheme.TextPrimary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            Color badgeBack, badgeFore;
            // PENDING and SENT/PREPARING colours reuse the tones of the Sin enviar and En cocina
            // headers.
            SalonSessionKitchenStatus.GetBadgeColors(item.KitchenStatus, paid, out badgeBack, out badgeFore);
            string badgeText = SalonSessionKitchenStatus.ShortLabel(item.KitchenStatus, paid);
            // Badges are at least 36 px wide so short labels such as OK keep a steady size.
            int badgeW = Math.Max(36, TextRenderer.MeasureText(badgeText, TelrevioTheme.UiFont(6.5f, FontStyle.Bold)).Width + 10);
            int badgeY = rect.Y + 11;
            // The badge ends 62 px from the right edge, leaving room for the subtotal box from
            // Right-56 to Right-8; with width 300 a 36 px badge spans 202 to 238.
            var badgeRect = new Rectangle(rect.Right - badgeW - 62, badgeY, badgeW, 16);
            using (var bp = TelrevioTheme.RoundedRect(badgeRect, 4))
            using (var bb = new SolidBrush(badgeBack))
                g.FillPath(bb, bp);
            TextRenderer.DrawText(g, badgeText, TelrevioTheme.UiFont(6.5f, FontStyle.Bold),
                badgeRect, badgeFore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            var subtotal = MoneyFormat.Pesos(item.Subtotal);
            TextRenderer.DrawText(g, subtotal, TelrevioTheme.UiFont(8.5f, FontStyle.Bold),
                new Rectangle(rect.Right - 56, rect.Y, 48, RowH),
                paid ? TelrevioTheme.TextMuted : TelrevioTheme.TextPrimary,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The separator colour is the inner border tone at alpha 100, so the line is drawn
            // faint.
            using (var sep = new Pen(Color.FromArgb(100, TelrevioTheme.BorderInner)))
                g.DrawLine(sep, 6, rect.Bottom - 1, rect.Right - 6, rect.Bottom - 1);
        }

        private static void PaintCheckbox(Graphics g, Rectangle rect, bool check)
        {
            using (var path = TelrevioTheme.RoundedRect(rect, 3))
            using (var fill = new SolidBrush(check ? TelrevioTheme.BrandTeal : TelrevioTheme.BgSurface))
            using (var border = new Pen(check ? TelrevioTheme.BrandTeal : TelrevioTheme.BorderStrong, 1.2f))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            if (check)
            {
                using (var p = new Pen(Color.White, 2f))
                {
                    // Two 2 px strokes form the tick: down from (3,7) to (6,10), then up to
                    // (11,4), relative to the 16 px box.
                    g.DrawLine(p, rect.X + 3, rect.Y + 7, rect.X + 6, rect.Y + 10);
                    g.DrawLine(p, rect.X + 6, rect.Y + 10, rect.X + 11, rect.Y + 4);
                }
            }
        }

        private RowEntry HitTestRow(int y)
        {
            // Negating the non-positive AutoScrollPosition.Y gives the offset; scrolled 50 px, a
            // click at y 10 is content y 60, past the 26 px header and inside the first item row
            // (26 to 64).
            int scrollY = -AutoScrollPosition.Y;
            int content = y + scrollY;
            int acc = 0;
            foreach (var row in _rows)
            {
                int h = row.IsGroupHeader ? GroupHeaderH : RowH;
                // Heights are summed in the same order as OnPaint, so hit areas line up with the
                // drawn rows.
                if (content >= acc && content < acc + h)
                    return row.IsGroupHeader ? null : row;
                acc += h;
            }
            return null;
        }

        private void ToggleCheck(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (_checked.Contains(id))
                _checked.Remove(id);
            else
                _checked.Add(id);
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateScrollSize()
        {
            int total = 0;
            foreach (var row in _rows)
                total += row.IsGroupHeader ? GroupHeaderH : RowH;
            // Width 0 keeps horizontal scrolling off, and the height never drops below the panel's
            // own; since Height changes on resize, OnResize recomputes it.
            AutoScrollMinSize = new Size(0, Math.Max(Height, total));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollSize();
        }
    }

    internal static class SalonSessionKitchenStatus
    {
        /// <summary>
        /// Paid overrides any status; known statuses match case-insensitively, and any other is
        /// upper-cased and cut to four characters, so DELIVERED gives DELI and null gives an empty
        /// label.
        /// </summary>
        public static string ShortLabel(string kitchenStatus, bool isPaid)
        {
            if (isPaid)
                return "PAGO";
            string k = (kitchenStatus ?? string.Empty).ToUpperInvariant();
            if (k == "PENDING") return "PEND";
            if (k == "SENT") return "COC";
            if (k == "PREPARING") return "PREP";
            if (k == "READY") return "OK";
            if (k == "SERVED") return "SERV";
            if (k == "CANCELLED") return "—";
            return k.Length <= 4 ? k : k.Substring(0, 4);
        }

        /// <summary>
        /// Paid wins again; PENDING is amber, SENT and PREPARING blue, READY green, and every other
        /// status, CANCELLED included, falls to grey.
        /// </summary>
        public static void GetBadgeColors(string kitchenStatus, bool isPaid, out Color back, out Color fore)
        {
            if (isPaid)
            {
                back = Color.FromArgb(209, 250, 229);
                fore = Color.FromArgb(6, 78, 59);
                return;
            }
            string k = (kitchenStatus ?? string.Empty).ToUpperInvariant();
            if (k == "PENDING")
            {
                back = Color.FromArgb(254, 243, 199);
                fore = Color.FromArgb(146, 64, 14);
            }
            else if (k == "SENT" || k == "PREPARING")
            {
                back = Color.FromArgb(224, 242, 254);
                fore = Color.FromArgb(12, 74, 110);
            }
            else if (k == "READY")
            {
                back = Color.FromArgb(209, 250, 229);
                fore = Color.FromArgb(6, 95, 70);
            }
            else
            {
                back = Color.FromArgb(245, 245, 244);
                fore = Color.FromArgb(87, 83, 78);
            }
        }

        /// <summary>
        /// The match ignores case; null or any other text counts as not cancelled.
        /// </summary>
        public static bool IsCancelled(string kitchenStatus)
        {
            return string.Equals(kitchenStatus, "CANCELLED", StringComparison.OrdinalIgnoreCase);
        }
    }
}
