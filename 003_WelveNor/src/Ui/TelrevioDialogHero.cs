/*
 * Provides two panels used to lay out dialogs. TelrevioDialogHero is a top-docked header that
 * paints a vertical gradient, teal or amber when the cash accent flag is set. Over the gradient it
 * draws a word-wrapped bold title and an optional smaller subtitle, and on each resize it
 * re-measures both at the current width and resizes itself to fit, never below 72.
 * CenteredContentPanel fills its parent and keeps its last child centred with at least 16 pixels
 * of margin. It reacts to its own resize, to added controls, to parent changes and to the host
 * form's resize events. Once a handle exists, bursts of layout requests collapse into one
 * BeginInvoke callback, tracked by a queued flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>Cabecera teal de diálogos de cobro.</summary>
public sealed class TelrevioDialogHero : Panel
{
    private readonly string _title;
    private readonly string _subtitle;
    private readonly bool _cashAccent;

    public TelrevioDialogHero(string title, string subtitle)
        : this(title, subtitle, false)
    {
    }

    public TelrevioDialogHero(string title, string subtitle, bool cashAccent)
    {
        _title = title ?? string.Empty;
        _subtitle = subtitle ?? string.Empty;
        _cashAccent = cashAccent;
        Dock = DockStyle.Top;
        // Only a starting value: the first resize runs UpdateHeight, which replaces it with the
        // measured height.
        Height = 88;
        Padding = Padding.Empty;
        DoubleBuffered = true;
        BackColor = TelrevioTheme.BrandTeal;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateHeight();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);

        // The cash accent swaps both gradient ends from the teal pair to the amber pair; the base
        // BackColor stays teal either way.
        var from = _cashAccent ? TelrevioTheme.BrandAmber : TelrevioTheme.BrandTeal;
        var to = _cashAccent ? TelrevioTheme.BrandAmberVivid : TelrevioTheme.BrandTealHover;
        using (var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, from, to, 90f))
        {
            g.FillRectangle(gradient, ClientRectangle);
        }

        var padX = 24;
        var padY = 14;
        // The 80 floor keeps wrapping sane on very narrow headers: at Width 100, 100 - 48 = 52, so
        // 80 is used and text can run past the right edge.
        var textWidth = Math.Max(80, Width - padX * 2);
        var titleRect = new Rectangle(padX, padY, textWidth, Height - padY * 2);
        TextRenderer.DrawText(
            g,
            _title,
            TelrevioTheme.UiFont(20f, FontStyle.Bold),
            titleRect,
            TelrevioTheme.TextOnTeal,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

        if (string.IsNullOrEmpty(_subtitle))
        {
            return;
        }

        // The title is measured again with the same font, width and wrapping as when drawn, so the
        // subtitle starts 4 pixels below the title's last wrapped line rather than at a fixed
        // offset.
        var titleHeight = TextRenderer.MeasureText(
            _title,
            TelrevioTheme.UiFont(20f, FontStyle.Bold),
            new Size(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak).Height;
        var subtitleRect = new Rectangle(padX, padY + titleHeight + 4, textWidth, Height - titleHeight - padY - 8);
        TextRenderer.DrawText(
            g,
            _subtitle,
            TelrevioTheme.UiFont(10f, FontStyle.Regular),
            subtitleRect,
            Color.FromArgb(153, 246, 228),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }

    private void UpdateHeight()
    {
        var padX = 24;
        var padY = 14;
        var textWidth = Math.Max(80, Width - padX * 2);
        if (textWidth <= 0)
        {
            return;
        }

        var titleHeight = TextRenderer.MeasureText(
            _title,
            TelrevioTheme.UiFont(20f, FontStyle.Bold),
            new Size(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak).Height;

        var subtitleHeight = string.IsNullOrEmpty(_subtitle)
            ? 0
            : TextRenderer.MeasureText(
                _subtitle,
                TelrevioTheme.UiFont(10f, FontStyle.Regular),
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height;

        // Stacks the padding, the title, a 4-pixel gap and the subtitle, then the padding again.
        // With a title of 36 and a subtitle of 17 this is 14 + 36 + 4 + 17 + 14 = 85; with no
        // subtitle the gap is dropped too.
        var total = padY + titleHeight + (subtitleHeight > 0 ? 4 + subtitleHeight : 0) + padY;
        if (Height != total)
        {
            // Setting Height raises OnResize and re-enters this method, but the width is
            // unchanged, so the same total comes back and the loop stops after one extra pass.
            Height = Math.Max(72, total);
        }
    }
}

/// <summary>Panel centrado que recalcula posición ante redimensionados y cambios de contenido.</summary>
public sealed class CenteredContentPanel : Panel
{
    /// <summary>
    /// The form whose resize and closing events are subscribed; null while the panel is not inside
    /// a form.
    /// </summary>
    private Form? _hostForm;
    /// <summary>
    /// True while a DeferredLayout call is posted and not yet run, so a burst of resize events
    /// yields one layout pass.
    /// </summary>
    private bool _layoutQueued;
    private bool _hostClosing;

    public CenteredContentPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.Transparent;
        DoubleBuffered = true;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control != null)
        {
            // Anchoring is cleared so the parent's anchor layout does not move the child in
            // addition to the Location set by LayoutCenteredChild.
            e.Control.Anchor = AnchorStyles.None;
        }

        ScheduleLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_hostForm == null)
        {
            // FindForm can return null before the panel sits in a form; OnParentChanged tries to
            // attach again later.
            AttachHostForm(FindForm());
        }

        ScheduleLayout();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // Detaching first means that if the new parent has no form, the old form's handlers are
        // still dropped; reattaching to the same form does not double-subscribe, because _hostForm
        // is null by then.
        DetachHostForm();
        AttachHostForm(FindForm());
        ScheduleLayout();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ScheduleLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        LayoutCenteredChild();
    }

    private void AttachHostForm(Form? form)
    {
        // The reference check stops a second subscription to a form that is already attached.
        if (form == null || ReferenceEquals(form, _hostForm))
        {
            return;
        }

        DetachHostForm();
        _hostForm = form;
        _hostClosing = false;
        form.Resize += OnHostFormLayout;
        form.SizeChanged += OnHostFormLayout;
        form.ResizeEnd += OnHostFormLayout;
        form.FormClosing += OnHostFormClosing;
    }

    private void DetachHostForm()
    {
        if (_hostForm == null)
        {
            return;
        }

        _hostForm.Resize -= OnHostFormLayout;
        _hostForm.SizeChanged -= OnHostFormLayout;
        _hostForm.ResizeEnd -= OnHostFormLayout;
        _hostForm.FormClosing -= OnHostFormClosing;
        _hostForm = null;
        _hostClosing = false;
    }

    /// <summary>
    /// Runs when the host form starts closing; it clears the queued flag and drops all four event
    /// subscriptions.
    /// </summary>
    private void OnHostFormClosing(object? sender, FormClosingEventArgs e)
    {
        _hostClosing = true;
        _layoutQueued = false;
        DetachHostForm();
    }

    private void OnHostFormLayout(object? sender, EventArgs e)
    {
        if (_hostClosing)
        {
            return;
        }

        ScheduleLayout();
    }

    private void ScheduleLayout()
    {
        if (_hostClosing || IsDisposed)
        {
            return;
        }

        // BeginInvoke needs a window handle, so before one exists the layout runs right away
        // instead of being posted.
        if (!IsHandleCreated)
        {
            LayoutCenteredChild();
            return;
        }

        if (_layoutQueued)
        {
            return;
        }

        _layoutQueued = true;
        // Posting to the UI message queue runs the layout after the current event handling
        // finishes, when the sizes involved have settled.
        BeginInvoke(new MethodInvoker(DeferredLayout));
    }

    private void DeferredLayout()
    {
        // The flag is cleared before anything else, so a resize that arrives during or after this
        // pass can post a new one.
        _layoutQueued = false;
        if (_hostClosing || IsDisposed)
        {
            return;
        }

        LayoutCenteredChild();
    }

    private void LayoutCenteredChild()
    {
        if (Controls.Count == 0)
        {
            return;
        }

        // Only the last control in Controls is positioned; any others are left where they are.
        var child = Controls[Controls.Count - 1];
        if (child == null || child.IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        // With a client area of 400×300 and a 200×100 child this gives (100, 100). A 500-wide
        // child gives (400 - 500) / 2 = -50, which becomes 16, so an oversized child is pinned
        // near the top-left and spills past the right edge.
        var x = Math.Max(16, (ClientSize.Width - child.Width) / 2);
        var y = Math.Max(16, (ClientSize.Height - child.Height) / 2);
        // Location is set only when it differs, which avoids a move event and repaint on every
        // pass.
        if (child.Left != x || child.Top != y)
        {
            child.Location = new Point(x, y);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing keeps the host form's events from holding references to the disposed
            // panel.
            DetachHostForm();
        }

        base.Dispose(disposing);
    }
}
