/*
 * Lays out a section tile as two stacked rows: a header row that is only as tall as its header,
 * and a bordered rounded card that fills the rest. Callers put content into Body and can swap the
 * header at any time with SetHeader.
 */
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>Section container: optional header + white card body.</summary>
public sealed class SalonPanelTile : Panel
{
    private readonly Panel _contentHost;
    private readonly Panel _headerHost;

    public SalonPanelTile()
    {
        BackColor = TelrevioTheme.BgWarm;
        Padding = new Padding(4);
        DoubleBuffered = true;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = BackColor,
            Margin = new Padding(0)
        };
        // The AutoSize first row follows the header host's height, so an empty header takes little
        // space; the Percent row gives all remaining height to the card.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // GrowAndShrink lets the host shrink back once SetHeader clears its header.
        _headerHost = new Panel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = BackColor,
            Margin = new Padding(0)
        };

        _contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = TelrevioTheme.CardBg,
            Margin = new Padding(0, 4, 0, 0)
        };

        var card = new TelrevioCardPanel
        {
            Dock = DockStyle.Fill,
            ShowBorder = true,
            CornerRadius = TelrevioTheme.CornerRadiusLarge,
            Padding = new Padding(0)
        };
        card.Controls.Add(_contentHost);

        layout.Controls.Add(_headerHost, 0, 0);
        layout.Controls.Add(card, 0, 1);
        Controls.Add(layout);
    }

    /// <summary>
    /// Content added here sits inside the card and gets its 4 px top margin.
    /// </summary>
    public Panel Body => _contentHost;

    public void SetHeader(Control header)
    {
        // Clear removes the previous header without disposing it, so the caller still owns it;
        // passing null leaves the header row empty.
        _headerHost.Controls.Clear();
        if (header == null)
            return;

        header.Dock = DockStyle.Top;
        _headerHost.Controls.Add(header);
    }
}
