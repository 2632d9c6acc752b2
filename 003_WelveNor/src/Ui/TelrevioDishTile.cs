using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace WelveNor.Ui;

/// <summary>
/// Tile de plato de la grilla virtual (dibujado, modelo TableTileControl): foto opcional, nombre,
/// precio y, enfocado, anillo de selección y "×N". Los setters no hacen nada si el valor no
/// cambia, porque la grilla vuelve a enlazar los tiles visibles en cada scroll.
/// </summary>
public sealed class TelrevioDishTile : Control
{
    /// <summary>Fotos descargadas por URL (null = falló), compartidas: los tiles se recrean al scrollear.</summary>
    private static readonly Dictionary<string, Image> ImageCache = new Dictionary<string, Image>();
    /// <summary>
    /// URLs currently downloading, so each URL is fetched only once at a time. Both sets are
    /// guarded by locking ImageCache.
    /// </summary>
    private static readonly HashSet<string> Pending = new HashSet<string>();
    /// <summary>
    /// Created on first request, under the lock, so the concurrency limit is read from the settings
    /// only once.
    /// </summary>
    private static SemaphoreSlim _downloadGate;

    private string _dishName = string.Empty;
    private string _priceLine = string.Empty;
    private string _imageUrl;
    private bool _focused;
    private int _quantity = 1;
    private bool _hover;

    public TelrevioDishTile()
    {
        TabStop = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>96 px de ancho dan 120 de alto.</summary>
    public static int ComputeTileHeight(int tileWidth) => tileWidth + 24;

    public string DishName { get => _dishName; set => Set(ref _dishName, value ?? string.Empty); }

    public string PriceLine { get => _priceLine; set => Set(ref _priceLine, value ?? string.Empty); }

    public bool IsFocused
    {
        get => _focused;
        set { if (_focused != value) { _focused = value; Invalidate(); } }
    }

    public int Quantity
    {
        get => _quantity;
        set { if (_quantity != value) { _quantity = value; Invalidate(); } }
    }

    public string ImageUrl
    {
        get => _imageUrl;
        set
        {
            // Null or empty URLs skip the download but still repaint, which drops the old photo.
            if (_imageUrl == value) return;
            _imageUrl = value;
            if (!string.IsNullOrEmpty(value)) RequestImage(value);
            Invalidate();
        }
    }

    private void Set(ref string field, string value)
    {
        if (field == value) return;
        field = value;
        Invalidate();
    }

    private void RequestImage(string url)
    {
        lock (ImageCache)
        {
            // A URL already cached, even as a failed null, is never requested again. A URL already
            // pending is not queued twice.
            if (ImageCache.ContainsKey(url) || !Pending.Add(url)) return;
            if (_downloadGate == null)
                _downloadGate = new SemaphoreSlim(SalonPerformanceSettings.MaxConcurrentImageDownloads);
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Image image = null;
            // Wait is outside the try, so Release runs only after a successful Wait.
            _downloadGate.Wait();
            try
            {
                image = Download(url);
            }
            catch (Exception)
            {
                // Sin foto: el tile muestra sólo el nombre.
            }
            finally
            {
                _downloadGate.Release();
                lock (ImageCache)
                {
                    // Null is stored too, so a failed URL leaves Pending and is not retried.
                    ImageCache[url] = image;
                    Pending.Remove(url);
                }
            }
            // Only the tile that queued the download is repainted here. Other tiles with the same
            // URL show the photo on their next paint.
            try
            {
                // The tile can be disposed between the check and BeginInvoke, which is why the
                // exception below is caught.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke((Action)Invalidate);
            }
            catch (InvalidOperationException)
            {
                // Tile disposed while downloading.
            }
        });
    }

    /// <summary>Baja la foto y la reduce a miniatura para no guardar originales grandes.</summary>
    private static Image Download(string url)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Timeout is in milliseconds, so 10 s.
        request.Timeout = 10000;
        using var response = request.GetResponse();
        using var stream = response.GetResponseStream();
        // The response stream is copied into a seekable MemoryStream before decoding.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        buffer.Position = 0;
        using var original = Image.FromStream(buffer);
        const int max = 192;
        // Only shrinks, never enlarges: 800 x 600 gives a scale of 0.24 and a 192 x 144 thumbnail.
        // Max(1, ...) keeps extreme ratios such as 4000 x 10 from reaching 0 px.
        double scale = Math.Min(1.0, (double)max / Math.Max(original.Width, original.Height));
        // The new Bitmap is independent of the original and the buffer, which are disposed on
        // return.
        return new Bitmap(original, Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)));
    }

    private Image CachedImage()
    {
        if (string.IsNullOrEmpty(_imageUrl)) return null;
        lock (ImageCache)
            return ImageCache.TryGetValue(_imageUrl, out var img) ? img : null;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        TelrevioTheme.PrepareGraphics(g);
        g.Clear(TelrevioTheme.OpaqueParentColor(this));
        // Inset 2 px leaves room for the selection ring.
        var rect = new Rectangle(2, 2, Width - 5, Height - 5);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        int radius = TelrevioTheme.CornerRadiusSmall;

        Color top = _focused ? Color.FromArgb(240, 253, 250) : Color.White;
        Color bottom = _hover ? TelrevioTheme.BrandAmberSoft : TelrevioTheme.BgSurface;
        TelrevioTheme.FillRoundedGradient(g, rect, radius, top, bottom);
        TelrevioTheme.PaintCardBorder(g, rect, radius,
            _focused ? TelrevioTheme.BrandTeal : _hover ? TelrevioTheme.BorderStrong : TelrevioTheme.BorderInner,
            _focused ? 2f : 1.2f);

        var content = Rectangle.Inflate(rect, -5, -5);
        // The price takes the bottom 16 px; the name gets what is left above it, minus a 2 px gap.
        var priceRect = new Rectangle(content.X, content.Bottom - 16, content.Width, 16);
        var nameRect = new Rectangle(content.X, content.Y, content.Width, Math.Max(0, priceRect.Y - content.Y - 2));
        var image = CachedImage();
        // The photo only appears when the name area is over 40 px, leaving 30 px for the name. On
        // 96 x 120, the photo is 81 x 57 and the name gets 28 px below it.
        if (image != null && nameRect.Height > 40)
        {
            var photo = new Rectangle(content.X, content.Y, content.Width, nameRect.Height - 30);
            using (var clip = TelrevioTheme.RoundedRect(photo, 6))
            {
                // Save and Restore keep the rounded clip from cutting off the text drawn
                // afterwards.
                var state = g.Save();
                g.SetClip(clip);
                g.DrawImage(image, CoverRect(image.Size, photo));
                g.Restore(state);
            }
            nameRect = new Rectangle(content.X, photo.Bottom + 2, content.Width, nameRect.Bottom - photo.Bottom - 2);
        }

        // With a photo, the name uses a smaller font to fit the shorter area.
        TextRenderer.DrawText(g, _dishName, TelrevioTheme.UiFont(image != null ? 7.5f : 8.5f, FontStyle.Bold), nameRect,
            TelrevioTheme.TextPrimary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _priceLine, TelrevioTheme.UiFont(8.5f, FontStyle.Bold), priceRect,
            TelrevioTheme.AccentMoney,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        if (_focused && _quantity > 1)
        {
            var font = TelrevioTheme.UiFont(8f, FontStyle.Bold);
            string text = "×" + _quantity;
            int w = TextRenderer.MeasureText(text, font).Width + 10;
            // The badge is right-aligned 3 px inside the face, and its width follows the measured
            // text plus 10.
            var badge = new Rectangle(rect.Right - w - 3, rect.Y + 3, w, 18);
            TelrevioTheme.PaintBadgeGradient(g, badge, 9, Color.FromArgb(252, 211, 77), TelrevioTheme.BrandAmber,
                TelrevioTheme.BrandAmberVivid, Color.FromArgb(120, 53, 15), text, font);
        }
    }

    /// <summary>Escala la imagen para cubrir el recuadro, centrada (lo que sobra se recorta).</summary>
    private static Rectangle CoverRect(Size image, Rectangle box)
    {
        // Scales to the larger ratio so the box is fully covered. A 192 x 144 photo in 81 x 57
        // becomes 81 x 61, offset -2 px vertically.
        double scale = Math.Max((double)box.Width / image.Width, (double)box.Height / image.Height);
        int w = (int)Math.Ceiling(image.Width * scale);
        int h = (int)Math.Ceiling(image.Height * scale);
        return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
    }
}
