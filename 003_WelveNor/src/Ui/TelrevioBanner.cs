/*
 * Shows a thin strip docked to the top of its parent, with a bold message and an optional link in
 * one non-wrapping row. Tone picks the background, message colour and link colours. Setting
 * ActionText shows or hides the link, and clicking the link raises ActionClicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    /// <summary>
    /// Franja suave bajo el título de ventana — sin comprimir el contenido útil.
    /// </summary>
    public sealed class TelrevioBanner : Panel
    {
        private readonly Label _message;
        private readonly LinkLabel _action;
        private TelrevioBannerTone _tone;

        public TelrevioBanner()
        {
            Dock = DockStyle.Top;
            Height = 28;
            Padding = new Padding(10, 4, 10, 4);

            _message = new Label
            {
                AutoSize = true,
                Font = TelrevioTheme.UiFont(8f, FontStyle.Bold)
            };

            _action = new LinkLabel
            {
                AutoSize = true,
                Font = TelrevioTheme.UiFont(8f, FontStyle.Bold),
                Margin = new Padding(12, 0, 0, 0),
                Visible = false
            };
            // The event is raised only if something subscribed; the banner itself does nothing on
            // click.
            _action.LinkClicked += delegate { if (ActionClicked != null) ActionClicked(this, EventArgs.Empty); };

            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            row.Controls.Add(_message);
            row.Controls.Add(_action);

            Controls.Add(row);
            // The Tone setter ignores an unchanged value, so the starting tone, the enum's default
            // value, is applied here directly.
            ApplyTone();
        }

        public event EventHandler ActionClicked;

        public TelrevioBannerTone Tone
        {
            get { return _tone; }
            set
            {
                if (_tone == value)
                    return;
                _tone = value;
                ApplyTone();
            }
        }

        public string Message
        {
            get { return _message.Text; }
            // Null becomes an empty string. The message label is AutoSize, so its width follows
            // the text.
            set { _message.Text = value ?? string.Empty; }
        }

        public string ActionText
        {
            get { return _action.Text; }
            set
            {
                _action.Text = value ?? string.Empty;
                // The link is visible only when its text is non-empty, so setting null or an empty
                // string hides it again.
                _action.Visible = !string.IsNullOrEmpty(_action.Text);
            }
        }

        private void ApplyTone()
        {
            switch (_tone)
            {
                case TelrevioBannerTone.Success:
                    BackColor = Color.FromArgb(0xff, 0xdc, 0xfc, 0xe7);
                    _message.ForeColor = TelrevioTheme.Success;
                    _action.LinkColor = Color.FromArgb(0x15, 0x80, 0x3d);
                    _action.ActiveLinkColor = Color.FromArgb(0x16, 0x65, 0x34);
                    break;
                case TelrevioBannerTone.Info:
                    BackColor = Color.FromArgb(0xff, 0xf0, 0xfd, 0xfa);
                    _message.ForeColor = TelrevioTheme.AccentMoney;
                    _action.LinkColor = TelrevioTheme.BrandTeal;
                    _action.ActiveLinkColor = TelrevioTheme.BrandTealHover;
                    break;
                case TelrevioBannerTone.Offline:
                    BackColor = Color.FromArgb(0xff, 0xfe, 0xe2, 0xe2);
                    _message.ForeColor = Color.FromArgb(0xb9, 0x1c, 0x1c);
                    _action.LinkColor = Color.FromArgb(0x99, 0x1b, 0x1b);
                    _action.ActiveLinkColor = Color.FromArgb(0x7f, 0x1d, 0x1d);
                    break;
                // Any tone not named above lands here.
                default:
                    BackColor = Color.FromArgb(0xff, 0xfe, 0xf3, 0xc7);
                    _message.ForeColor = Color.FromArgb(0x92, 0x40, 0x0e);
                    _action.LinkColor = Color.FromArgb(0xb4, 0x53, 0x09);
                    _action.ActiveLinkColor = Color.FromArgb(0x78, 0x35, 0x0f);
                    break;
            }

            // This loop sets only the direct children, that is the row panel, to transparent, so
            // the banner colour shows behind them. The label and link are not touched here.
            foreach (Control child in Controls)
                child.BackColor = Color.Transparent;
        }
    }
}
