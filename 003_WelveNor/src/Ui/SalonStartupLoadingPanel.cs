/*
 * Draws a startup card by hand: a logo or default artwork, the restaurant name, a subtitle and
 * user line, a three-step indicator, a status line with a hint, an animated progress bar and a
 * footer. SetPhase and SetBranding change what is drawn. A 40 ms timer moves the animation
 * counters and repaints only the bar, footer and status areas. OnPaint records the status line's y
 * position, and the timer uses it to repaint the moving dots. The panel takes ownership of any
 * logo passed to SetBranding and disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telrevio.Salon.Core.Storage;
using Telrevio.Salon.Core.Staff;

namespace WelveNor.Ui;

/// <summary>Branded loading card for shell startup (logo, steps, progress — no native log box).</summary>
public sealed class SalonStartupLoadingPanel : Panel
{
    private readonly Timer _animTimer;
    /// <summary>
    /// Holds the session's slug, or its restaurant id when the slug is empty, or empty for a null
    /// session. It is the first display name and feeds the subtitle.
    /// </summary>
    private readonly string _restaurantSlug;
    private readonly string _userLabel;
    private string _displayRestaurantName;
    /// <summary>
    /// Owned by the panel: it is disposed when replaced in SetBranding and in Dispose.
    /// </summary>
    private Image _restaurantLogo;
    private SalonStartupLoadPhase _phase;
    private string _status = "Preparando terminal…";
    /// <summary>
    /// Steps by 3 modulo 200, so a sweep takes about 67 ticks, roughly 2.7 s. It drives both the
    /// shimmer position and the growth of the fill ratio.
    /// </summary>
    private int _animPhase;
    /// <summary>
    /// Cycles 0–11 only during LoadingData; PaintStatus turns it into 1–3 dots.
    /// </summary>
    private int _dotPhase;
    /// <summary>
    /// Set on each paint. It stays 0 until the first paint, so an earlier tick repaints the top
    /// strip instead.
    /// </summary>
    private int _statusY;
    /// <summary>
    /// The label count sets both the segment width and the step count, and ResolveActiveStepIndex
    /// returns indexes into this array.
    /// </summary>
    private static readonly string[] StepLabels =
        { "Terminal", "Mesas y menú", "Listo" };

    private const int PadX = 32;
    private const int PadTop = 24;
    private const int LogoSize = 52;

    /// <summary>
    /// A null session is allowed; the slug, display name and user label then all start empty.
    /// </summary>
    public SalonStartupLoadingPanel(AuthSession auth)
    {
        BackColor = TelrevioTheme.CardBg;
        DoubleBuffered = true;
        Size = new Size(480, 380);
        MinimumSize = new Size(460, 360);

        _restaurantSlug = BuildRestaurantSlug(auth);
        _displayRestaurantName = _restaurantSlug;
        _userLabel = BuildUserLabel(auth);

        // The timer starts at once and keeps ticking in Ready and Failed, although OnAnimTick does
        // nothing then, until StopAnimation or Dispose.
        _animTimer = new Timer { Interval = 40 };
        _animTimer.Tick += OnAnimTick;
        _animTimer.Start();
    }

    public void SetBranding(string restaurantName, Image logo)
    {
        // An empty name keeps the current one, so the slug stays shown until a real name arrives.
        if (!string.IsNullOrEmpty(restaurantName))
            _displayRestaurantName = restaurantName;

        // Passing the same instance again must not dispose the image still in use. A different
        // image, or null, disposes the old one, and null brings back the default artwork.
        if (!ReferenceEquals(_restaurantLogo, logo))
        {
            _restaurantLogo?.Dispose();
            _restaurantLogo = logo;
        }

        // Repaints only the top 156 px band, which holds the logo, title, subtitle, user line and
        // badge.
        Invalidate(new Rectangle(0, 0, Width, 156));
    }

    public void SetPhase(SalonStartupLoadPhase phase, string status)
    {
        _phase = phase;
        // An empty status keeps the previous text while the phase still changes.
        if (!string.IsNullOrEmpty(status))
            _status = status;
        // The whole panel is repainted because the phase changes step states, colors, the hint and
        // the bar.
        Invalidate();
    }

    public void StopAnimation()
    {
        // Freezes the animation counters; later paints still reflect the current phase.
        _animTimer?.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_animTimer != null)
            {
                _animTimer.Stop();
                _animTimer.Dispose();
            }

            if (_restaurantLogo != null)
            {
                _restaurantLogo.Dispose();
                _restaurantLogo = null;
            }
        }

        base.Dispose(disposing);
    }

    private void OnAnimTick(object sender, EventArgs e)
    {
        // The final phases freeze the counters and request no repaint, so the bar stays still.
        if (_phase == SalonStartupLoadPhase.Ready || _phase == SalonStartupLoadPhase.Failed)
            return;

        // For example 198 + 3 = 201 wraps to 1, so successive cycles start at different offsets.
        _animPhase = (_animPhase + 3) % 200;
        if (_phase == SalonStartupLoadPhase.LoadingData)
            _dotPhase = (_dotPhase + 1) % 12;

        // Bar + hint only (skip header / steps / artwork).
        int barTop = Height - PadTop - 72;
        // The region runs from Height - 104 to the bottom. It covers the bar at Height - 80 and
        // the footer at Height - 48, but not the status line, which is added while its dots move.
        Invalidate(new Rectangle(0, barTop - 8, Width, Height - barTop + 8));
        // Uses the y position from the last paint and the same 24 px height as the status text
        // box.
        if (_phase == SalonStartupLoadPhase.LoadingData)
            Invalidate(new Rectangle(0, _statusY, Width, PadTop));
    }

    /// <summary>
    /// Paints background, accent bar, header, badge, steps, status, bar and footer. The steps start
    /// 20 px below the measured header and the status 72 px below the steps, while the bar and
    /// footer are pinned to the bottom. At 480x380 the bar sits at y 300, the footer at 332 and the
    /// status at least at 168, because the header ends at or below 76.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);

        var outer = new Rectangle(0, 0, Width - 1, Height - 1);
        int radius = TelrevioTheme.CornerRadiusLarge;
        TelrevioTheme.PaintCardShadow(g, outer, radius, 14);
        TelrevioTheme.FillRoundedGradient(g, outer, radius, Color.White, TelrevioTheme.CardBg);
        TelrevioTheme.PaintVibrantCardBorder(g, outer, radius);
        TelrevioTheme.PaintCardInnerHighlight(g, outer, radius);

        PaintAccentBar(g, outer, radius);

        int headerBottom = PaintHeader(g);
        PaintBadge(g, 26);

        int stepsY = headerBottom + 20;
        PaintSteps(g, PadX, stepsY, Width - PadX * 2);

        int statusY = stepsY + 72;
        // Saved for OnAnimTick, which has no other way to locate the status line.
        _statusY = statusY;
        PaintStatus(g, PadX, statusY);

        int barY = Height - PadTop - 56;
        PaintProgress(g, PadX, barY, Width - PadX * 2);
        PaintFooterHint(g, PadX, Height - PadTop - PadTop);
    }

    private static void PaintAccentBar(Graphics g, Rectangle rect, int radius)
    {
        // A 4 px strip 3 px in from the left edge, running between the rounded corners.
        var bar = new Rectangle(rect.X + 3, rect.Y + radius, 4, rect.Height - radius * 2);
        // Skipped when the card is no taller than two corner radii.
        if (bar.Height <= 0)
            return;

        using (var path = TelrevioTheme.RoundedRect(bar, 2))
        using (var brush = new LinearGradientBrush(
                   bar,
                   TelrevioTheme.BrandTealBright,
                   TelrevioTheme.BrandAmber,
                   LinearGradientMode.Vertical))
        {
            g.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Returns the lower of the logo box bottom (24 + 52 = 76) and the end of the text stack. At
    /// width 480 the text column starts at 32 + 52 + 14 = 98, textW is 480 − 98 − 32 = 350 and the
    /// title gets 350 − 140 = 210 px.
    /// </summary>
    private int PaintHeader(Graphics g)
    {
        var artRect = new Rectangle(PadX, PadTop, LogoSize, LogoSize);
        if (_restaurantLogo != null)
            PaintRestaurantLogo(g, artRect, _restaurantLogo);
        else
            TelrevioBranding.DrawLogo(g, artRect, showDecorationBurst: true);

        int textX = artRect.Right + 14;
        int textW = Math.Max(80, Width - textX - PadX);
        // Starts at 26, the same top as the badge drawn by PaintBadge.
        int y = 26;

        var titleFont = TelrevioTheme.UiFont(20f, FontStyle.Bold);
        string restaurantTitle = !string.IsNullOrEmpty(_displayRestaurantName)
            ? _displayRestaurantName
            : "Telrevio Salon";
        var titleFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                         | TextFormatFlags.NoPadding;
        // The title shares its row with the 132 px badge painted afterwards, so it ends 8 px
        // before the badge.
        int titleW = Math.Max(80, textW - 132 - 8);
        int h = TextRenderer.MeasureText(g, restaurantTitle, titleFont,
            new Size(titleW, int.MaxValue), titleFlags).Height;
        TextRenderer.DrawText(g, restaurantTitle, titleFont,
            new Rectangle(textX, y, titleW, h + 2),
            TelrevioTheme.BrandTeal, titleFlags);
        y += h + 6;

        string headerSub = ResolveHeaderSubtitle();
        // With no logo and an empty slug the subtitle is empty, and the row is left out.
        if (!string.IsNullOrEmpty(headerSub))
        {
            var subFont = TelrevioTheme.UiFont(10.5f, FontStyle.Bold);
            int sh = TextRenderer.MeasureText(g, headerSub, subFont,
                new Size(textW, int.MaxValue), titleFlags).Height;
            TextRenderer.DrawText(g, headerSub, subFont,
                new Rectangle(textX, y, textW, sh + 2),
                TelrevioTheme.TextSecondary, titleFlags);
            y += sh + 4;
        }

        // Shown only when the session has a user name.
        if (!string.IsNullOrEmpty(_userLabel))
        {
            var userFont = TelrevioTheme.UiFont(8.5f, FontStyle.Regular);
            int uh = TextRenderer.MeasureText(g, _userLabel, userFont,
                new Size(textW, int.MaxValue), titleFlags).Height;
            TextRenderer.DrawText(g, _userLabel, userFont,
                new Rectangle(textX, y, textW, uh + 2),
                TelrevioTheme.TextMuted, titleFlags);
            y += uh + 2;
        }

        return Math.Max(artRect.Bottom, y);
    }

    private void PaintBadge(Graphics g, int y)
    {
        // Right-aligned 132 x 22 box, PadX from the right edge; its width matches the 132 px that
        // PaintHeader leaves for it.
        var badgeRect = new Rectangle(Width - PadX - 132, y, 132, 22);
        TelrevioTheme.FillRounded(g, badgeRect, 6, Color.FromArgb(240, 253, 250));
        TelrevioTheme.PaintCardBorder(g, badgeRect, 6, TelrevioTheme.TableFreeBorder, 1f);
        TextRenderer.DrawText(g, "TERMINAL DE SALÓN",
            TelrevioTheme.UiFont(7.5f, FontStyle.Bold), badgeRect,
            TelrevioTheme.AccentMoney,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void PaintSteps(Graphics g, int x, int y, int w)
    {
        if (w <= 0)
            return;

        // The 16 px is taken off before splitting. At w = 416 each segment is 400 / 3 = 133 px, so
        // the node centers fall at 98, 231 and 364.
        int segment = (w - 16) / StepLabels.Length;
        int activeIndex = ResolveActiveStepIndex();

        for (int i = 0; i < StepLabels.Length; i++)
        {
            int cx = x + i * segment + segment / 2;
            var state = ResolveStepState(i, activeIndex);
            PaintStepNode(g, cx, y + 14, state, i + 1);

            if (i < StepLabels.Length - 1)
            {
                int nextCx = x + (i + 1) * segment + segment / 2;
                // The connector stops 14 px from each center, 1 px outside the 13 px node radius.
                PaintStepConnector(g, cx + 14, y + 14, nextCx - 14, i, activeIndex);
            }

            // The label box is one segment wide and sits 32 px below the row top, under the node.
            var labelRect = new Rectangle(x + i * segment, y + 32, segment, 32);
            Color labelColor;
            switch (state)
            {
                case StartupStepState.Done:
                    labelColor = TelrevioTheme.AccentMoney;
                    break;
                case StartupStepState.Active:
                    labelColor = TelrevioTheme.BrandTeal;
                    break;
                case StartupStepState.Failed:
                    labelColor = TelrevioTheme.Error;
                    break;
                default:
                    labelColor = TelrevioTheme.TextMuted;
                    break;
            }

            TextRenderer.DrawText(g, StepLabels[i],
                TelrevioTheme.UiFont(8f,
                    state == StartupStepState.Pending ? FontStyle.Regular : FontStyle.Bold),
                labelRect, labelColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>
    /// Failed maps to index 1, so the failure mark is drawn on the second step; any other phase
    /// maps to 0.
    /// </summary>
    private int ResolveActiveStepIndex()
    {
        switch (_phase)
        {
            case SalonStartupLoadPhase.Preparing:
                return 0;
            case SalonStartupLoadPhase.LoadingData:
                return 1;
            case SalonStartupLoadPhase.Ready:
                return 2;
            case SalonStartupLoadPhase.Failed:
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Ready marks all three steps Done, including the last. Failed gives step 0 Done, step 1
    /// Failed and step 2 Pending.
    /// </summary>
    private StartupStepState ResolveStepState(int index, int activeIndex)
    {
        if (_phase == SalonStartupLoadPhase.Ready)
            return StartupStepState.Done;
        if (_phase == SalonStartupLoadPhase.Failed && index == activeIndex)
            return StartupStepState.Failed;
        if (index < activeIndex)
            return StartupStepState.Done;
        if (index == activeIndex)
            return StartupStepState.Active;
        return StartupStepState.Pending;
    }

    /// <summary>
    /// Draws a 26 x 26 circle as a rounded rectangle whose radius is half its side. Done shows a
    /// check mark, Failed a cross, and the other states show the 1-based step number.
    /// </summary>
    private static void PaintStepNode(Graphics g, int cx, int cy,
        StartupStepState state, int number)
    {
        int radius = 13;
        var bounds = new Rectangle(cx - radius, cy - radius, radius * 2, radius * 2);

        Color fill;
        Color border;
        Color textColor;
        string label;

        switch (state)
        {
            case StartupStepState.Done:
                fill = Color.FromArgb(236, 253, 245);
                border = TelrevioTheme.BrandTeal;
                textColor = TelrevioTheme.AccentMoney;
                label = "✓";
                break;
            case StartupStepState.Failed:
                fill = Color.FromArgb(254, 242, 242);
                border = TelrevioTheme.Error;
                textColor = TelrevioTheme.Error;
                label = "✕";
                break;
            case StartupStepState.Active:
                fill = Color.FromArgb(204, 251, 241);
                border = TelrevioTheme.BrandTealBright;
                textColor = TelrevioTheme.BrandTeal;
                label = number.ToString();
                break;
            default:
                fill = Color.FromArgb(255, 251, 235);
                border = TelrevioTheme.BorderSubtle;
                textColor = TelrevioTheme.TextMuted;
                label = number.ToString();
                break;
        }

        // The gradient starts at a slightly lighter shade of the fill color.
        TelrevioTheme.FillRoundedGradient(g, bounds, radius,
            ControlPaint.Light(fill, 0.08f), fill);
        using (var path = TelrevioTheme.RoundedRect(bounds, radius))
        using (var pen = new Pen(border, state == StartupStepState.Active ? 2f : 1.2f))
            g.DrawPath(pen, path);

        TextRenderer.DrawText(g, label,
            TelrevioTheme.UiFont(9f, FontStyle.Bold),
            bounds, textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private static void PaintStepConnector(Graphics g, int x1, int y, int x2,
        int segmentIndex, int activeIndex)
    {
        // Narrow panels can leave no room between nodes; the connector is then skipped.
        if (x2 <= x1)
            return;

        // Connector i is completed when i is below the active index. In LoadingData the first
        // connector is a 2 px teal line and the second is faint; in Ready both are completed.
        bool completed = segmentIndex < activeIndex;
        using (var pen = new Pen(
                   completed ? TelrevioTheme.BrandTeal : Color.FromArgb(120, TelrevioTheme.BorderSubtle),
                   completed ? 2f : 1.2f))
        {
            g.DrawLine(pen, x1, y, x2, y);
        }
    }

    private void PaintStatus(Graphics g, int x, int y)
    {
        string text = _status ?? string.Empty;
        // Dots are added only in LoadingData and only when the status text does not already end
        // with an ellipsis. _dotPhase 0–3 gives one dot, 4–7 two and 8–11 three, each lasting 4
        // ticks (160 ms).
        if (_phase == SalonStartupLoadPhase.LoadingData && !text.EndsWith("…"))
            text += new string('.', (_dotPhase / 4) + 1);

        Color statusColor = _phase == SalonStartupLoadPhase.Ready
            ? TelrevioTheme.AccentMoney
            : _phase == SalonStartupLoadPhase.Failed
                ? TelrevioTheme.Error
                : TelrevioTheme.TextPrimary;

        // The box width leaves an equal x margin on both sides, and its 24 px height matches what
        // OnAnimTick repaints.
        TextRenderer.DrawText(g, text,
            TelrevioTheme.UiFont(11f, FontStyle.Bold),
            new Rectangle(x, y, Width - x * 2, PadTop),
            statusColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        string hint = ResolveStatusHint();
        if (!string.IsNullOrEmpty(hint))
        {
            // The hint starts 22 px below the status, in a word-wrapped box 32 px tall.
            TextRenderer.DrawText(g, hint,
                TelrevioTheme.UiFont(8.5f, FontStyle.Regular),
                new Rectangle(x, y + 22, Width - x * 2, PadX), TelrevioTheme.TextMuted,
                TextFormatFlags.WordBreak);
        }
    }

    private string ResolveStatusHint()
    {
        switch (_phase)
        {
            case SalonStartupLoadPhase.Preparing:
                return "Armando interfaz del terminal POS.";
            case SalonStartupLoadPhase.LoadingData:
                return "Sincronizando mesas abiertas, menú y pedidos activos.";
            case SalonStartupLoadPhase.Ready:
                return "Todo listo — entrando al salón.";
            case SalonStartupLoadPhase.Failed:
                return "Revisá que Telrevio Salon Local esté en ejecución.";
            default:
                return string.Empty;
        }
    }

    private void PaintProgress(Graphics g, int x, int y, int w)
    {
        if (w <= 0)
            return;

        var track = new Rectangle(x, y, w, 10);
        TelrevioTheme.FillRounded(g, track, 5, Color.FromArgb(254, 243, 199));
        TelrevioTheme.PaintCardBorder(g, track, 5, TelrevioTheme.BorderSubtle, 1f);

        // This ratio comes only from the phase and animation counter; it does not measure real
        // work done.
        float ratio = ResolveFillRatio();
        // The fill is inset 1 px inside the track. At w = 416 in LoadingData with _animPhase 100,
        // the ratio is 0.64 and fillW is (int)(414 × 0.64) = 264.
        int fillW = Math.Max(0, (int)((track.Width - 2) * ratio));
        if (fillW > 0)
        {
            var fill = new Rectangle(track.X + 1, track.Y + 1, fillW, track.Height - 2);
            Color c0 = _phase == SalonStartupLoadPhase.Ready
                ? Color.FromArgb(187, 247, 208)
                : Color.FromArgb(204, 251, 241);
            Color c1 = _phase == SalonStartupLoadPhase.Ready
                ? Color.FromArgb(6, 95, 70)
                : TelrevioTheme.BrandTeal;
            TelrevioTheme.FillRoundedGradient(g, fill, 4, c0, c1);
        }

        // The shimmer runs only while loading and before the bar is full.
        if (_phase != SalonStartupLoadPhase.Ready
            && _phase != SalonStartupLoadPhase.Failed
            && ratio < 1f)
        {
            // At w = 416, lit is 83 and travel is 499. The offset runs from −83 at phase 0 to 413
            // at phase 199, so the band slides in from the left and out on the right.
            int lit = Math.Max(40, w / 5);
            int travel = w + lit;
            int offset = (_animPhase * travel / 200) - lit;
            var shimmer = new Rectangle(track.X + offset, track.Y + 1, lit, track.Height - 2);
            // Clipping to the inner track keeps the band off the border while it enters and
            // leaves.
            shimmer.Intersect(new Rectangle(track.X + 1, track.Y + 1, track.Width - 2, track.Height - 2));
            if (shimmer.Width > 0)
            {
                using (var shimBrush = new SolidBrush(Color.FromArgb(90, Color.White)))
                    g.FillRectangle(shimBrush, shimmer);
            }
        }
    }

    /// <summary>
    /// Preparing sweeps from 0.22 to about 0.34 and LoadingData from 0.48 to about 0.80, dropping
    /// back when _animPhase wraps. Failed holds at 0.48 because ticks stop changing the counter.
    /// </summary>
    private float ResolveFillRatio()
    {
        switch (_phase)
        {
            case SalonStartupLoadPhase.Preparing:
                return 0.22f + (_animPhase / 200f) * 0.12f;
            case SalonStartupLoadPhase.LoadingData:
                return 0.48f + (_animPhase / 200f) * 0.32f;
            case SalonStartupLoadPhase.Ready:
                return 1f;
            case SalonStartupLoadPhase.Failed:
                return 0.48f;
            default:
                return 0f;
        }
    }

    private void PaintFooterHint(Graphics g, int x, int y)
    {
        string hint = "Mesas · comandas · cobro";
        TextRenderer.DrawText(g, hint,
            TelrevioTheme.UiFont(8f, FontStyle.Regular),
            new Rectangle(x, y, 360, 16),
            TelrevioTheme.TextMuted,
            TextFormatFlags.NoPadding);

        // Uses the same 132 px right column as the badge.
        var brandRect = new Rectangle(Width - PadX - 132, y, 132, 16);
        TextRenderer.DrawText(g, "Powered by Telrevio",
            TelrevioTheme.UiFont(7.5f, FontStyle.Bold),
            brandRect,
            Color.FromArgb(180, TelrevioTheme.BrandTeal),
            TextFormatFlags.Right | TextFormatFlags.NoPadding);
    }

    private string ResolveHeaderSubtitle()
    {
        // With a restaurant logo, the product name is placed before the slug; without one, the
        // slug alone is shown, and an empty slug means no subtitle line.
        if (_restaurantLogo != null)
        {
            return string.IsNullOrEmpty(_restaurantSlug)
                ? "Terminal Telrevio"
                : "Telrevio Salon · " + _restaurantSlug;
        }

        return _restaurantSlug;
    }

    /// <summary>
    /// Draws a white rounded box and fits the image inside a 6 px inset, keeping its aspect ratio
    /// and centering it. For a 52 px box the inner area is 40 x 40; a 200 x 100 image scales by 0.2
    /// to 40 x 20, with a 10 px top offset.
    /// </summary>
    private static void PaintRestaurantLogo(Graphics g, Rectangle bounds, Image logo)
    {
        if (logo == null || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        int radius = TelrevioTheme.CornerRadiusSmall;
        TelrevioTheme.FillRounded(g, bounds, radius, Color.White);
        TelrevioTheme.PaintCardBorder(g, bounds, radius, TelrevioTheme.TableFreeBorder, 1.2f);

        int pad = 6;
        var inner = new Rectangle(
            bounds.X + pad,
            bounds.Y + pad,
            bounds.Width - pad * 2,
            bounds.Height - pad * 2);
        if (inner.Width <= 0 || inner.Height <= 0)
            return;

        float scale = Math.Min(
            (float)inner.Width / logo.Width,
            (float)inner.Height / logo.Height);
        // Math.Max keeps very thin images at least 1 px in each direction.
        int drawW = Math.Max(1, (int)(logo.Width * scale));
        int drawH = Math.Max(1, (int)(logo.Height * scale));
        var drawRect = new Rectangle(
            inner.X + (inner.Width - drawW) / 2,
            inner.Y + (inner.Height - drawH) / 2,
            drawW,
            drawH);
        g.DrawImage(logo, drawRect);
    }

    /// <summary>
    /// The slug is preferred, then the restaurant id, then an empty string.
    /// </summary>
    private static string BuildRestaurantSlug(AuthSession auth)
    {
        if (auth == null)
            return string.Empty;
        if (!string.IsNullOrEmpty(auth.RestaurantSlug))
            return auth.RestaurantSlug;
        return auth.RestaurantId ?? string.Empty;
    }

    private static string BuildUserLabel(AuthSession auth)
    {
        if (auth == null || string.IsNullOrEmpty(auth.UserName))
            return string.Empty;
        // The name passes through SalonStaffHelper.ShortName before being shown.
        return "Conectado como " + SalonStaffHelper.ShortName(auth.UserName);
    }

    /// <summary>
    /// Pending labels are drawn in regular weight and the other states in bold.
    /// </summary>
    private enum StartupStepState
    {
        Pending,
        Active,
        Done,
        Failed
    }
}
