/*
 * Provides form controls styled from TelrevioTheme. They are a wrapping label that fits its height
 * to its text, a checkbox and a list box, a money field built around a stepper in currency mode, a
 * button row that splits its width by percentage columns, and a custom-drawn number stepper. The
 * stepper keeps its value within Minimum and Maximum through SetValue, which repaints and raises
 * ValueChanged only when the value actually changes. Its mouse handling counts a step only when a
 * left press and its release both land on the same button, and only while that button is enabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;

namespace WelveNor.Ui;

/// <summary>Label secundario multilínea para contexto en formularios.</summary>
public sealed class TelrevioBodyLabel : Label
{
    public TelrevioBodyLabel()
        : this(string.Empty)
    {
    }

    public TelrevioBodyLabel(string text)
    {
        Text = text ?? string.Empty;
        // AutoSize is off so the width comes from the parent and AdjustHeight alone sets the
        // height.
        AutoSize = false;
        Font = TelrevioTheme.UiFont(9.5f, FontStyle.Regular);
        ForeColor = TelrevioTheme.TextSecondary;
        BackColor = TelrevioTheme.CardBg;
        Margin = new Padding(0, 0, 0, 10);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AdjustHeight();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        AdjustHeight();
    }

    private void AdjustHeight()
    {
        // A label with no width yet cannot be measured for wrapping, so the height is left as is
        // until a resize supplies one.
        if (Width <= 0)
        {
            return;
        }

        // Measures at the current width with unbounded height, which gives the wrapped height.
        // TextBoxControl matches how a Label breaks lines.
        var measured = TextRenderer.MeasureText(
            Text,
            Font,
            new Size(Width, int.MaxValue),
            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        // Two pixels of slack are added, with a floor of 20. Setting Height re-enters through
        // OnResize, but at the same width the result repeats and the loop ends.
        Height = Math.Max(20, measured.Height + 2);
    }
}

/// <summary>CheckBox con texto completo y espacio para términos largos.</summary>
public sealed class TelrevioStyledCheckBox : CheckBox
{
    public TelrevioStyledCheckBox()
    {
        AutoSize = true;
        Font = TelrevioTheme.UiFont(9f, FontStyle.Regular);
        ForeColor = TelrevioTheme.TextPrimary;
        BackColor = TelrevioTheme.CardBg;
        Margin = new Padding(0, 0, 0, 10);
    }
}

/// <summary>ListBox con borde.</summary>
public sealed class TelrevioStyledListBox : ListBox
{
    public TelrevioStyledListBox()
    {
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = TelrevioTheme.BgSurface;
        ForeColor = TelrevioTheme.TextPrimary;
        Font = TelrevioTheme.UiFont(9.5f, FontStyle.Regular);
        IntegralHeight = false;
        Margin = new Padding(0, 0, 0, 10);
    }
}

/// <summary>Monto en pesos con stepper centrado (sin símbolos superpuestos).</summary>
public sealed class TelrevioMoneyField : Panel
{
    private readonly TelrevioNumberStepper _stepper;

    public TelrevioMoneyField(string label)
    {
        BackColor = TelrevioTheme.CardBg;
        // Grows and shrinks with its docked children but never below 200×88.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(200, 88);
        Margin = new Padding(0, 0, 0, 10);

        // A null label becomes an empty caption, and the caption is shown in upper case.
        var title = TelrevioTheme.CreateFieldLabel((label ?? string.Empty).ToUpperInvariant());
        title.AutoSize = true;
        title.Dock = DockStyle.Top;
        title.Margin = new Padding(0, 0, 0, 4);
        title.ForeColor = TelrevioTheme.TextSecondary;

        _stepper = new TelrevioNumberStepper
        {
            Minimum = 0,
            Maximum = 99999999,
            Value = 0,
            CurrencyDisplay = true,
            Dock = DockStyle.Top
        };

        // The stepper is added before the title. Later children dock first, so the top-docked
        // title ends up above the stepper.
        Controls.Add(_stepper);
        Controls.Add(title);
    }

    public TelrevioNumberStepper Stepper => _stepper;

    public int Value
    {
        get => _stepper.Value;
        set => _stepper.Value = value;
    }
}

/// <summary>Fila de botones con ancho repartido en porcentaje.</summary>
public sealed class TelrevioButtonRow : Panel
{
    private readonly TableLayoutPanel _table;

    public TelrevioButtonRow()
    {
        Dock = DockStyle.Bottom;
        Height = 56;
        Padding = new Padding(0, 8, 0, 0);
        BackColor = TelrevioTheme.CardBg;

        _table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 0,
            RowCount = 1,
            BackColor = TelrevioTheme.CardBg
        };
        Controls.Add(_table);
    }

    public TelrevioButton AddButton(string text, TelrevioButtonVariant variant, float widthPercent)
    {
        var column = _table.ColumnCount;
        _table.ColumnCount = column + 1;
        // Each button's width is a percentage style, so calls with 40 and then 60 give a 40/60
        // split.
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, widthPercent));

        var button = new TelrevioButton(text ?? string.Empty, variant)
        {
            Dock = DockStyle.Fill,
            Height = 44,
            Margin = column == 0 ? new Padding(0, 0, 4, 0) : new Padding(4, 0, 0, 0)
        };

        _table.Controls.Add(button, column, 0);
        return button;
    }
}

/// <summary>−/+ centrados y valor legible entre ambos botones.</summary>
public sealed class TelrevioNumberStepper : Control
{
    /// <summary>
    /// Defaults give a range of 1 to 20 starting at 2.
    /// </summary>
    private int _minimum = 1;
    private int _maximum = 20;
    private int _value = 2;
    private const int BtnW = 48;
    private bool _currencyDisplay;
    private bool _hoverMinus;
    private bool _hoverPlus;
    private bool _pressMinus;
    private bool _pressPlus;

    public TelrevioNumberStepper()
    {
        Height = BtnW;
        MinimumSize = new Size(168, BtnW);
        DoubleBuffered = true;
        BackColor = TelrevioTheme.CardBg;
        Cursor = Cursors.Default;
    }

    public int Minimum
    {
        get => _minimum;
        set
        {
            // Raising Minimum above the current value pulls the value up through SetValue, which
            // also raises ValueChanged.
            _minimum = value;
            if (_value < _minimum)
            {
                SetValue(_minimum);
            }
        }
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = value;
            if (_value > _maximum)
            {
                SetValue(_maximum);
            }
        }
    }

    public int Value
    {
        get => _value;
        set => SetValue(value);
    }

    public event EventHandler? ValueChanged;

    public bool CurrencyDisplay
    {
        get => _currencyDisplay;
        set
        {
            if (_currencyDisplay == value)
            {
                return;
            }

            _currencyDisplay = value;
            Invalidate();
        }
    }

    private void SetValue(int next)
    {
        // Clamps before comparing, so 25 with a range of 1 to 20 becomes 20. If that equals the
        // current value, nothing repaints and no event fires.
        if (next < _minimum)
        {
            next = _minimum;
        }

        if (next > _maximum)
        {
            next = _maximum;
        }

        if (_value == next)
        {
            return;
        }

        _value = next;
        Invalidate();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        g.Clear(BackColor);

        // At the minimum width of 168, minus covers 0 to 48, plus covers 120 to 168, and the value
        // box starts at 52 and is 168 - 96 - 8 = 64 wide.
        var minusRect = new Rectangle(0, 2, BtnW, Height - 4);
        var plusRect = new Rectangle(Width - BtnW, 2, BtnW, Height - 4);
        var valueRect = new Rectangle(BtnW + 4, 2, Width - BtnW * 2 - 8, Height - 4);

        // Minus is drawn disabled at the minimum and plus at the maximum; the same checks gate
        // presses in OnMouseDown.
        PaintButton(g, minusRect, "−", _value > _minimum, _hoverMinus, _pressMinus);
        PaintValue(g, valueRect);
        PaintButton(g, plusRect, "+", _value < _maximum, _hoverPlus, _pressPlus);
    }

    private static void PaintButton(Graphics g, Rectangle rect, string glyph, bool enabled, bool hover, bool pressed)
    {
        Color fill;
        Color border;
        Color fg;
        // The states take precedence in this order: disabled, then pressed, then hover, then
        // normal. Only the fill and text colour change; the border is the same in every state.
        if (!enabled)
        {
            fill = Color.FromArgb(245, 245, 244);
            border = TelrevioTheme.BorderInner;
            fg = TelrevioTheme.TextMuted;
        }
        else if (pressed)
        {
            fill = Color.FromArgb(254, 243, 199);
            border = TelrevioTheme.BorderInner;
            fg = TelrevioTheme.TextPrimary;
        }
        else if (hover)
        {
            fill = TelrevioTheme.BrandAmberSoft;
            border = TelrevioTheme.BorderInner;
            fg = TelrevioTheme.TextPrimary;
        }
        else
        {
            fill = TelrevioTheme.CardBg;
            border = TelrevioTheme.BorderInner;
            fg = TelrevioTheme.TextPrimary;
        }

        using var path = TelrevioTheme.RoundedRect(rect, TelrevioTheme.CornerRadiusSmall);
        using var brush = new SolidBrush(fill);
        using var pen = new Pen(border, 1.2f);
        g.FillPath(brush, path);
        g.DrawPath(pen, path);
        TextRenderer.DrawText(
            g,
            glyph,
            TelrevioTheme.UiFont(18f, FontStyle.Bold),
            rect,
            fg,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private void PaintValue(Graphics g, Rectangle rect)
    {
        using (var path = TelrevioTheme.RoundedRect(rect, TelrevioTheme.CornerRadiusSmall))
        using (var brush = new SolidBrush(TelrevioTheme.BgSurface))
        using (var pen = new Pen(TelrevioTheme.BorderInner, 1.2f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // Currency text is longer, so it uses a 16-point font instead of 20, and EndEllipsis cuts
        // it if it still does not fit.
        var text = _currencyDisplay ? MoneyFormat.Pesos(_value) : _value.ToString();
        var font = _currencyDisplay ? TelrevioTheme.UiFont(16f, FontStyle.Bold) : TelrevioTheme.UiFont(20f, FontStyle.Bold);
        TextRenderer.DrawText(
            g,
            text,
            font,
            rect,
            TelrevioTheme.AccentMoney,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.NoPadding);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var minusRect = new Rectangle(0, 2, BtnW, Height - 4);
        var plusRect = new Rectangle(Width - BtnW, 2, BtnW, Height - 4);
        var hoverMinus = minusRect.Contains(e.Location);
        var hoverPlus = plusRect.Contains(e.Location);

        // Repaints only when the hovered button changes, not on every mouse move.
        if (hoverMinus != _hoverMinus || hoverPlus != _hoverPlus)
        {
            _hoverMinus = hoverMinus;
            _hoverPlus = hoverPlus;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hoverMinus = false;
        _hoverPlus = false;
        _pressMinus = false;
        _pressPlus = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var minusRect = new Rectangle(0, 2, BtnW, Height - 4);
        var plusRect = new Rectangle(Width - BtnW, 2, BtnW, Height - 4);
        // A press is recorded only on an enabled button, so a click at a limit does nothing.
        if (minusRect.Contains(e.Location) && _value > _minimum)
        {
            _pressMinus = true;
        }

        if (plusRect.Contains(e.Location) && _value < _maximum)
        {
            _pressPlus = true;
        }

        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var minusRect = new Rectangle(0, 2, BtnW, Height - 4);
        var plusRect = new Rectangle(Width - BtnW, 2, BtnW, Height - 4);

        // A step happens only when the release lands inside the button that was pressed; dragging
        // out before releasing cancels it. Each click moves the value by 1, clamped by SetValue.
        if (_pressMinus)
        {
            if (minusRect.Contains(e.Location))
            {
                SetValue(_value - 1);
            }
        }

        if (_pressPlus)
        {
            if (plusRect.Contains(e.Location))
            {
                SetValue(_value + 1);
            }
        }

        _pressMinus = false;
        _pressPlus = false;
        Invalidate();
        base.OnMouseUp(e);
    }
}
