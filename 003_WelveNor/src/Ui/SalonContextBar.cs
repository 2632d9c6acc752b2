/*
 * Draws a top panel for the salon screen: a row of KPI chips, a one-line context text, a
 * next-action badge on the right, and a workflow strip docked at its bottom. Callers push state
 * through SetSalonSessionContext, which skips all work when nothing changed and otherwise rebuilds
 * the chip texts, sets the strip's active step, rebuilds the tooltip and requests a repaint.
 * OnPaint lays the chips out left to right and stores where the cash chip landed. The mouse move
 * and click handlers hit-test that stored rectangle to switch to a hand cursor and raise
 * CashManageRequested. SalonWorkflowHelper turns a table session or counter order into a step from
 * 0 to 3, a hint text and a hint tone that callers pass into the bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui
{
    /// <summary>
    /// Plain data passed to SetSalonSessionContext; a null snapshot yields no chips and no cash
    /// line in the tooltip.
    /// </summary>
    public sealed class SalonContextSnapshot
    {
        public int OpenSessions { get; set; }
        public int TotalTables { get; set; }
        /// <summary>
        /// Turned into a chip only while TotalTables is above 0 and this value is not negative.
        /// </summary>
        public int FreeTables { get; set; }
        /// <summary>
        /// Gets a chip only when above zero, so a table with no active revenue shows no revenue
        /// chip.
        /// </summary>
        public decimal ActiveRevenue { get; set; }
        public bool CashRegisterOpen { get; set; }
        /// <summary>
        /// Shown in the cash chip text only while the register is open and the amount is above
        /// zero.
        /// </summary>
        public decimal CashRegisterExpected { get; set; }
    }

    /// <summary>
    /// Workflow + KPIs + línea de contexto + siguiente acción (opcional clic en caja).
    /// </summary>
    public sealed class SalonContextBar : Panel
    {
        /// <summary>
        /// OnPaint subtracts the strip's height from Height to find contentBottom, so with
        /// BarHeight 94 the painted upper area is 62 px tall.
        /// </summary>
        public const int WorkflowHeight = 32;
        public const int BarHeight = 94;

        private const int PadH = 16;
        private const int PadTop = 8;
        private const int KpiRowY = 8;
        private const int KpiChipHeight = 24;
        private const int KpiChipPadH = 10;
        /// <summary>
        /// Sits below the chip row, which ends at 8 + 24 = 32, leaving a 6 px gap.
        /// </summary>
        private const int ContextRowY = 38;
        private const int ContextRowHeight = 18;
        private const int CtaHeight = 38;
        /// <summary>
        /// Width kept free on the right for the hint badge: kpiMaxRight is Width - 256, but never
        /// less than 140.
        /// </summary>
        private const int CtaReserve = 256;

        /// <summary>
        /// Together with _contextLine, _nextAction, _hintTone and _kpiFingerprint, forms the key
        /// that SetSalonSessionContext compares to skip redundant updates.
        /// </summary>
        private int _workflowStep;
        private SalonHintTone _hintTone;
        /// <summary>
        /// Flipped by the mouse handlers; changes the cash chip colours and the cursor.
        /// </summary>
        private bool _cashChipHover;

        /// <summary>
        /// Raised only when a click lands inside the cash chip rectangle recorded by the last
        /// paint.
        /// </summary>
        public event EventHandler CashManageRequested;

        private readonly SalonWorkflowStrip _workflow;
        private readonly ToolTip _tips;
        private string _contextLine = string.Empty;
        /// <summary>
        /// Shown until the first SetSalonSessionContext call; it is the same text
        /// ResolveNextActionHint returns for a null session.
        /// </summary>
        private string _nextAction = "Ingresá número de mesa + Enter";
        /// <summary>
        /// String form of the last snapshot, so snapshots can be compared by value without keeping
        /// the object.
        /// </summary>
        private string _kpiFingerprint = string.Empty;
        private readonly List<string> _kpiChips = new List<string>();
        /// <summary>
        /// Set during PaintKpiChips and Empty when no cash chip was drawn, whether none was built
        /// or it did not fit, so hit tests then fail.
        /// </summary>
        private Rectangle _cashChipRect = Rectangle.Empty;

        public SalonContextBar()
        {
            Dock = DockStyle.Top;
            Height = BarHeight;
            MinimumSize = new Size(200, BarHeight);
            BackColor = TelrevioTheme.ToolbarMid;
            // Hover changes call Invalidate on every flip, so double buffering keeps the repaints
            // from flickering.
            DoubleBuffered = true;
            Padding = new Padding(0);

            _tips = new ToolTip
            {
                AutoPopDelay = 12000,
                InitialDelay = 500,
                ShowAlways = true
            };

            // Docked at the bottom; OnPaint uses its Height so chips, text and border stay above
            // it.
            _workflow = new SalonWorkflowStrip
            {
                Dock = DockStyle.Bottom,
                Height = WorkflowHeight
            };
            Controls.Add(_workflow);

            Cursor = Cursors.Default;
            MouseMove += OnBarMouseMove;
            // Leaving the panel clears the hover so the highlight and hand cursor do not stay
            // behind.
            MouseLeave += delegate { SetCashChipHover(false); };
            MouseClick += OnBarClick;
        }

        /// <summary>
        /// Null texts become empty strings before the comparison, so null and "" count as the same
        /// value and never trigger a repaint on their own.
        /// </summary>
        public void SetSalonSessionContext(int workflowStep, string contextLine, string nextAction, SalonHintTone hintTone, SalonContextSnapshot snapshot)
        {
            string lineText = contextLine ?? string.Empty;
            string nextText = nextAction ?? string.Empty;
            string fingerprint = BuildKpiFingerprint(snapshot);

            // Returning here leaves the chips, tooltip and strip untouched. A first call whose
            // values all equal the initial field values also returns without painting.
            if (_workflowStep == workflowStep &&
                _contextLine == lineText &&
                _nextAction == nextText &&
                _hintTone == hintTone &&
                _kpiFingerprint == fingerprint)
            {
                return;
            }

            _workflowStep = workflowStep;
            _contextLine = lineText;
            _nextAction = nextText;
            _hintTone = hintTone;
            _kpiFingerprint = fingerprint;
            // Rebuilt from the snapshot itself, not the fingerprint, so the chip texts use
            // MoneyFormat.Pesos formatting.
            BuildKpiChips(snapshot);
            _workflow.ActiveStep = workflowStep;
            // Reads the freshly assigned _contextLine and _nextAction, so it has to run after the
            // assignments above.
            UpdateTooltips(snapshot);
            Invalidate();
        }

        /// <summary>
        /// TotalTables is part of the fingerprint, because the free-tables chip shows only while it
        /// is above 0.
        /// </summary>
        private static string BuildKpiFingerprint(SalonContextSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            // Example: 3 free of 10 tables, 7 open, revenue 1234.50, register open, expected 0
            // gives "3|10|7|1234.5|1|0". Because "0.##" rounds to two decimals, changes smaller
            // than a cent do not refresh the bar.
            return snapshot.FreeTables + "|" + snapshot.TotalTables + "|" + snapshot.OpenSessions + "|" +
                   snapshot.ActiveRevenue.ToString("0.##") + "|" +
                   (snapshot.CashRegisterOpen ? "1" : "0") + "|" +
                   snapshot.CashRegisterExpected.ToString("0.##");
        }

        /// <summary>
        /// Joins up to three lines with "\n": the context line, "Siguiente: " plus the next action,
        /// and the register state with its key. An empty result passes null, which removes the
        /// tooltip.
        /// </summary>
        private void UpdateTooltips(SalonContextSnapshot snapshot)
        {
            string tip = string.Empty;
            if (!string.IsNullOrEmpty(_contextLine))
            {
                tip = _contextLine;
            }

            if (!string.IsNullOrEmpty(_nextAction))
            {
                tip += (tip.Length > 0 ? "\n" : string.Empty) + "Siguiente: " + _nextAction;
            }

            if (snapshot != null)
            {
                string cajaLabel = snapshot.CashRegisterOpen ? "Caja abierta (F9 cerrar)" : "Caja cerrada (F10 abrir)";
                tip += (tip.Length > 0 ? "\n" : string.Empty) + cajaLabel;
            }

            _tips.SetToolTip(this, string.IsNullOrEmpty(tip) ? null : tip);
        }

        /// <summary>
        /// Chips are added in a fixed order: free tables, open sessions, revenue, then the
        /// register. With a non-null snapshot the register chip is always present and always last.
        /// </summary>
        private void BuildKpiChips(SalonContextSnapshot snapshot)
        {
            _kpiChips.Clear();
            if (snapshot == null)
            {
                return;
            }

            if (snapshot.FreeTables >= 0 && snapshot.TotalTables > 0)
            {
                _kpiChips.Add(snapshot.FreeTables + " libres");
            }

            // The check is >= 0, so a zero count still shows "0 abiertas"; only negative counts
            // are hidden.
            if (snapshot.OpenSessions >= 0)
            {
                _kpiChips.Add(snapshot.OpenSessions + " abiertas");
            }

            if (snapshot.ActiveRevenue > 0m)
            {
                _kpiChips.Add(MoneyFormat.Pesos(snapshot.ActiveRevenue) + " servicio");
            }

            // Both register texts start with "Caja", and PaintKpiChips relies on that prefix to
            // find the clickable chip.
            if (snapshot.CashRegisterOpen)
            {
                string cashText = snapshot.CashRegisterExpected > 0m
                    ? "Caja · " + MoneyFormat.Pesos(snapshot.CashRegisterExpected)
                    : "Caja abierta";
                _kpiChips.Add(cashText);
                return;
            }

            _kpiChips.Add("Caja cerrada");
        }

        /// <summary>
        /// Paint order matters: gradient background first, then chips, context line and hint badge,
        /// and finally the separator line at contentBottom drawn on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TelrevioTheme.PaintToolbarGradient(g, ClientRectangle);

            int contentBottom = Height - _workflow.Height;
            // Example: Width 800 gives 544; Width 300 gives 140 instead of 44.
            int kpiMaxRight = Math.Max(140, Width - CtaReserve);

            PaintKpiChips(g, PadH, KpiRowY, kpiMaxRight);
            PaintContextLine(g, kpiMaxRight, contentBottom);

            if (!string.IsNullOrEmpty(_nextAction))
            {
                // Capped at 240. For Width 800 the badge starts at x = 800 - 240 - 16 = 544, which
                // equals kpiMaxRight, so chips and badge meet without overlapping whenever Width -
                // 32 is at least 240.
                int ctaWidth = Math.Min(240, Width - WorkflowHeight);
                Rectangle hintRect = new Rectangle(
                    Width - ctaWidth - PadH,
                    KpiRowY,
                    ctaWidth,
                    CtaHeight);
                PaintHintBadge(g, hintRect, _nextAction, _hintTone);
            }

            using (Pen borderPen = new Pen(TelrevioTheme.BorderInner, 1))
            {
                g.DrawLine(borderPen, 0, contentBottom, Width, contentBottom);
            }
        }

        /// <summary>
        /// Skipped when the context line is empty or contentBottom is 56 or less; with the default
        /// heights contentBottom is 62. Draws a 3x12 marker bar, then the text on one line, ending
        /// in an ellipsis when it is cut.
        /// </summary>
        private void PaintContextLine(Graphics g, int maxRight, int contentBottom)
        {
            if (string.IsNullOrEmpty(_contextLine) || contentBottom <= 56)
            {
                return;
            }

            Rectangle dotRect = new Rectangle(PadH, ContextRowY + 3, 3, 12);
            using (SolidBrush dotBrush = new SolidBrush(TelrevioTheme.BrandTeal))
            {
                g.FillRectangle(dotBrush, dotRect);
            }

            Rectangle textRect = new Rectangle(
                PadH + 8,
                ContextRowY,
                Math.Max(80, maxRight - PadH - 8),
                ContextRowHeight);
            TextRenderer.DrawText(g, _contextLine, TelrevioTheme.UiFont(8.5f, FontStyle.Bold), textRect,
                TelrevioTheme.TextPrimary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// _cashChipRect is reset on every paint so a chip that is no longer drawn cannot be
        /// clicked. Each chip is its text width plus 20 px wide with 8 px between chips. The loop
        /// stops at the first chip that would pass maxRight, so the register chip, which comes
        /// last, is the first one to drop and then cannot be clicked.
        /// </summary>
        private void PaintKpiChips(Graphics g, int x, int y, int maxRight)
        {
            _cashChipRect = Rectangle.Empty;
            int chipX = x;
            Font chipFont = TelrevioTheme.UiFont(7.5f, FontStyle.Bold);
            for (int i = 0; i < _kpiChips.Count; i++)
            {
                string text = _kpiChips[i];
                // Identified by the "Caja" prefix that BuildKpiChips gives only to the register
                // chip.
                bool isCash = text.StartsWith("Caja", StringComparison.Ordinal);
                int textWidth = TextRenderer.MeasureText(text, chipFont).Width;
                Rectangle chipRect = new Rectangle(chipX, y, textWidth + KpiChipPadH * 2, KpiChipHeight);
                if (chipRect.Right > maxRight)
                {
                    break;
                }

                Color fillA;
                Color fillB;
                Color borderColor;
                Color textColor;
                if (isCash)
                {
                    _cashChipRect = chipRect;
                    fillA = _cashChipHover ? Color.FromArgb(255, 254, 243, 199) : Color.FromArgb(240, 255, 251, 235);
                    fillB = _cashChipHover ? Color.FromArgb(254, 240, 138) : Color.FromArgb(204, 251, 241);
                    borderColor = _cashChipHover ? TelrevioTheme.BorderStrong : TelrevioTheme.BorderInner;
                    // The closed-register text uses the secondary colour; both open texts use the
                    // money accent.
                    textColor = text == "Caja cerrada" ? TelrevioTheme.TextSecondary : TelrevioTheme.AccentMoney;
                }
                else
                {
                    fillA = Color.FromArgb(248, 255, 251, 235);
                    fillB = Color.FromArgb(228, 254, 243, 199);
                    borderColor = TelrevioTheme.BorderInner;
                    textColor = TelrevioTheme.TextSecondary;
                }

                TelrevioTheme.PaintBadgeGradient(g, chipRect, 7, fillA, fillB, borderColor, textColor, text, chipFont);
                chipX = chipRect.Right + 8;
            }
        }

        /// <summary>
        /// Runs on every move, but SetCashChipHover repaints only when the hover state actually
        /// changes.
        /// </summary>
        private void OnBarMouseMove(object sender, MouseEventArgs e)
        {
            SetCashChipHover(_cashChipRect.Contains(e.Location));
        }

        private void SetCashChipHover(bool hover)
        {
            if (_cashChipHover == hover)
            {
                return;
            }

            _cashChipHover = hover;
            Cursor = hover ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Tests against the rectangle from the last paint, so the click target always matches what
        /// is on screen.
        /// </summary>
        private void OnBarClick(object sender, MouseEventArgs e)
        {
            if (!_cashChipRect.Contains(e.Location))
            {
                return;
            }

            // Copying the delegate to a local before the null check keeps an unsubscribe between
            // the check and the call from causing a null invocation.
            EventHandler handler = CashManageRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Warn uses PaintAmberButtonGradient and Primary uses PaintTealButtonGradient. Success and
        /// every other tone fill a rounded gradient and draw a 1 px border path. The text is
        /// centred both ways and cut with an ellipsis.
        /// </summary>
        private static void PaintHintBadge(Graphics g, Rectangle rect, string text, SalonHintTone tone)
        {
            int radius = TelrevioTheme.CornerRadiusSmall;
            Color textColor;
            switch (tone)
            {
                case SalonHintTone.Warn:
                    TelrevioTheme.PaintAmberButtonGradient(g, rect, radius, false);
                    textColor = Color.FromArgb(120, 53, 15);
                    break;
                case SalonHintTone.Primary:
                    TelrevioTheme.PaintTealButtonGradient(g, rect, radius, false);
                    textColor = TelrevioTheme.TextOnTeal;
                    break;
                case SalonHintTone.Success:
                    TelrevioTheme.FillRoundedGradient(g, rect, radius,
                        Color.FromArgb(220, 252, 231),
                        Color.FromArgb(167, 243, 208));
                    using (GraphicsPath path = TelrevioTheme.RoundedRect(rect, radius))
                    using (Pen pen = new Pen(TelrevioTheme.TableFreeBorder, 1))
                    {
                        g.DrawPath(pen, path);
                    }
                    textColor = TelrevioTheme.AccentMoney;
                    break;
                default:
                    TelrevioTheme.FillRoundedGradient(g, rect, radius,
                        Color.FromArgb(255, 251, 235),
                        Color.FromArgb(254, 243, 199));
                    using (GraphicsPath path = TelrevioTheme.RoundedRect(rect, radius))
                    using (Pen pen = new Pen(TelrevioTheme.BorderInner, 1))
                    {
                        g.DrawPath(pen, path);
                    }
                    textColor = TelrevioTheme.TextPrimary;
                    break;
            }

            TextRenderer.DrawText(g, text, TelrevioTheme.UiFont(8.5f, FontStyle.Bold),
                rect, textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Steps run from 0 for no session, through 1, then 2 with items pending for the kitchen, to 3
    /// with unpaid items ready to charge or all items paid.
    /// </summary>
    internal static class SalonWorkflowHelper
    {
        /// <summary>
        /// Null gives 0, and null Items count as empty. With no unpaid items the result is 3 if any
        /// items exist and 1 if none do. Any unpaid item pending for the kitchen gives 2; otherwise
        /// 3. Example: two items, one unpaid and pending for the kitchen, gives 2.
        /// </summary>
        public static int ResolveActiveStep(TableSessionDetail session)
        {
            if (session == null)
            {
                return 0;
            }

            IList<TableSessionItemInfo> items = session.Items ?? new List<TableSessionItemInfo>();
            List<TableSessionItemInfo> unpaid = items.Where(delegate (TableSessionItemInfo i) { return !i.IsPaid; }).ToList();
            if (unpaid.Count == 0)
            {
                return items.Count > 0 ? 3 : 1;
            }

            if (unpaid.Count(delegate (TableSessionItemInfo i) { return i.IsPendingKitchen; }) > 0)
            {
                return 2;
            }

            return unpaid.Count > 0 ? 3 : 1;
        }

        /// <summary>
        /// Maps the non-delivery status label: "Cocina" gives 2, "Cobrar" gives 3, and any other
        /// label gives 1. Null gives 0.
        /// </summary>
        public static int ResolveActiveStepFromCounterOrder(SalonOrderInfo order)
        {
            if (order == null)
            {
                return 0;
            }

            string label = SalonQueueHelper.GetStatusLabel(order, false);
            if (label == "Cocina")
            {
                return 2;
            }

            if (label == "Cobrar")
            {
                return 3;
            }

            return 1;
        }

        /// <summary>
        /// "Comandar" and "Abierta" share one hint; an unknown label or a null order gets the plain
        /// open-account hint.
        /// </summary>
        public static string ResolveCounterOrderHint(SalonOrderInfo order)
        {
            if (order == null)
            {
                return "Enter abrir cuenta";
            }

            string label = SalonQueueHelper.GetStatusLabel(order, false);
            if (label == "Comandar" || label == "Abierta")
            {
                return "Enter abrir · + platos · F8";
            }

            if (label == "Cocina")
            {
                return "Enter abrir · F4 cocina";
            }

            if (label == "Cobrar")
            {
                return "Enter abrir · F1 cobrar";
            }

            return "Enter abrir cuenta";
        }

        /// <summary>
        /// A null session gets the same default text as the bar's initial _nextAction. Step 1 gives
        /// the ordering keys and step 2 the kitchen key; step 3 and any other value fall through to
        /// the charging hint.
        /// </summary>
        public static string ResolveNextActionHint(TableSessionDetail session)
        {
            if (session == null)
            {
                return "Ingresá número de mesa + Enter";
            }

            int step = ResolveActiveStep(session);
            if (step == 0)
            {
                return "Elegí una mesa";
            }

            if (step == 1)
            {
                return "↑↓ platos · + cuenta · F8 enviar · / buscar";
            }

            if (step == 2)
            {
                return "F4 enviar a cocina";
            }

            return "F1 ticket · F12 factura · click ítem = parcial";
        }

        /// <summary>
        /// Null, step 0 and step 1 map to Neutral, step 2 to Warn and step 3 to Primary, matching
        /// the hint texts ResolveNextActionHint gives for the same steps.
        /// </summary>
        public static SalonHintTone ResolveHintTone(TableSessionDetail session)
        {
            if (session == null)
            {
                return SalonHintTone.Neutral;
            }

            int step = ResolveActiveStep(session);
            if (step == 2)
            {
                return SalonHintTone.Warn;
            }

            if (step == 3)
            {
                return SalonHintTone.Primary;
            }

            return SalonHintTone.Neutral;
        }
    }
}
