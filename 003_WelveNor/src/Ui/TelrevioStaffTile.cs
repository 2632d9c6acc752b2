/*
 * A fixed 138×56 flat button for a staff member that shows the code and role on one line and the
 * name on the next. Its highlight comes from the FocusedTile property, not from keyboard focus,
 * because TabStop is off. Setting FocusedTile to a new value swaps the border width, border
 * colour, background and text colour.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>Tarjeta de personal con tamaño fijo y foco interno (sin foco nativo del Button).</summary>
public sealed class TelrevioStaffTile : Button
{
    private bool _focused;

    public TelrevioStaffTile(int code, string roleLabel, string name)
    {
        Size = new Size(138, 56);
        Margin = new Padding(0, 0, 6, 6);
        FlatStyle = FlatStyle.Flat;
        TextAlign = ContentAlignment.TopLeft;
        Padding = new Padding(8, 6, 6, 4);
        Font = TelrevioTheme.UiFont(9f, FontStyle.Bold);
        // Code 3 gives "3. " plus the role, a line break, then the name; null role or name become
        // empty.
        Text = code + ". " + (roleLabel ?? string.Empty) + "\n" + (name ?? string.Empty);
        // With mnemonics off, an ampersand in a name is shown as typed instead of underlining the
        // next letter.
        UseMnemonic = false;
        TabStop = false;
        ApplyFocusStyle();
    }

    public bool FocusedTile
    {
        get => _focused;
        set
        {
            if (_focused == value)
            {
                return;
            }

            _focused = value;
            ApplyFocusStyle();
        }
    }

    private void ApplyFocusStyle()
    {
        // The focused tile gets a 2-pixel teal border; an unfocused one gets a 1-pixel amber
        // border.
        FlatAppearance.BorderSize = _focused ? 2 : 1;
        FlatAppearance.BorderColor = _focused ? TelrevioTheme.BrandTeal : Color.FromArgb(253, 230, 138);
        BackColor = _focused ? Color.FromArgb(240, 253, 250) : Color.FromArgb(255, 253, 248);
        ForeColor = _focused ? Color.FromArgb(19, 78, 74) : Color.FromArgb(41, 37, 36);
    }
}
