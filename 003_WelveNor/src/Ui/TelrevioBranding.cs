/*
 * Provides the application icon and draws the brand logo onto any Graphics surface. AppIcon is
 * built once and cached, trying the executable's own icon, then an assets file, and finally an
 * icon rendered in code. For the rendered icon, DrawLogo paints a 16, 32 and 48 pixel bitmap, each
 * is saved as PNG, and WriteIcoStream packs them behind an ICO header and directory. DrawLogo is
 * also public, so title bars and splash screens paint the same rounded tile, letter and dot at any
 * size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace WelveNor.Ui
{
    public static class TelrevioBranding
    {
        /// <summary>
        /// Null until AppIcon is first read; after that every form given the icon through
        /// ApplyToForm shares this one instance.
        /// </summary>
        private static Icon _appIcon;

        public static Icon AppIcon
        {
            get
            {
                // The first read pays for extraction, file loading or rendering, and later reads
                // return the cached icon.
                if (_appIcon == null)
                    _appIcon = BuildAppIcon();
                return _appIcon;
            }
        }

        public static void ApplyToForm(Form form)
        {
            // A null form is ignored rather than rejected.
            if (form == null) return;
            form.Icon = AppIcon;
        }

        /// <summary>
        /// showDecorationBurst (splash) draws short amber rays around a smaller logo, inside bounds.
        /// </summary>
        public static void DrawLogo(Graphics g, Rectangle bounds, bool highQuality = true, bool showDecorationBurst = false)
        {
            if (highQuality)
                TelrevioTheme.PrepareGraphics(g);

            // PrepareGraphics has already run by this point, but empty or negative bounds then
            // draw nothing.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            // Inset is a sixteenth of the width, at least 1: width 32 gives 2, and width 10 gives
            // 0, raised to 1.
            int pad = Math.Max(1, bounds.Width / 16);
            if (showDecorationBurst)
            {
                // The burst shrinks the tile to leave room for rays: at width 120 the pad is 20,
                // so the tile is 80 wide and its edge sits 40 from the centre, inside the rays
                // that start 48 px out.
                pad = bounds.Width / 6;
                PointF c = new PointF(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
                using (Pen ray = new Pen(Color.FromArgb(170, TelrevioTheme.BrandAmber), Math.Max(1.5f, bounds.Width / 40f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    for (int i = 0; i < 12; i++)
                    {
                        // Twelve rays 30 degrees apart, offset by 15 degrees; even-numbered rays
                        // reach 0.49 of the width and odd ones 0.45, which alternates long and
                        // short.
                        double a = i * Math.PI / 6 + Math.PI / 12;
                        float r0 = bounds.Width * 0.40f, r1 = bounds.Width * (i % 2 == 0 ? 0.49f : 0.45f);
                        g.DrawLine(ray, c.X + (float)Math.Cos(a) * r0, c.Y + (float)Math.Sin(a) * r0, c.X + (float)Math.Cos(a) * r1, c.Y + (float)Math.Sin(a) * r1);
                    }
            }
            // Shrinks the tile by pad on every side, so width 32 with pad 2 gives a 28 by 28 tile
            // at (2, 2).
            Rectangle icon = Rectangle.Inflate(bounds, -pad, -pad);

            // Corner radius is a quarter of the tile width, at least 4: a 28 px tile gets radius
            // 7.
            int radius = Math.Max(4, icon.Width / 4);
            using (GraphicsPath path = TelrevioTheme.RoundedRect(icon, radius))
            using (LinearGradientBrush bg = new LinearGradientBrush(
                icon,
                Color.FromArgb(45, 212, 191),
                TelrevioTheme.BrandTeal,
                LinearGradientMode.ForwardDiagonal))
            {
                g.FillPath(bg, path);
            }

            Rectangle letterBounds = icon;
            // The letter box is inset by a fifth of the width and a sixth of the height on each
            // side, so a 28 px tile gives an 18 by 20 box and a 14.4 px font.
            letterBounds.Inflate(-icon.Width / 5, -icon.Height / 6);
            using (Font letterFont = new Font(
                TelrevioTheme.UiFont(10, FontStyle.Bold).FontFamily,
                Math.Max(6f, letterBounds.Height * 0.72f),
                FontStyle.Bold,
                GraphicsUnit.Pixel))
            using (SolidBrush letterBrush = new SolidBrush(Color.White))
            using (StringFormat sf = new StringFormat
                   {
                       Alignment = StringAlignment.Center,
                       LineAlignment = StringAlignment.Center
                   })
            {
                g.DrawString("B", letterFont, letterBrush, letterBounds, sf);
            }

            // The dot is a seventh of the tile width, at least 2, and sits a tenth of the tile in
            // from the top-right corner: a 28 px tile gives a 4 px dot at 6 px from the right
            // edge.
            int dot = Math.Max(2, icon.Width / 7);
            Rectangle dotRect = new Rectangle(
                icon.Right - dot - icon.Width / 10,
                icon.Top + icon.Height / 10,
                dot,
                dot);
            using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(153, 246, 228)))
                g.FillEllipse(dotBrush, dotRect);
        }

        /// <summary>
        /// Sources are tried in order: the icon of the executable, then assets/telrevio.ico beside
        /// it, then one drawn in code. Any exception from extraction is swallowed so the fallbacks
        /// still run.
        /// </summary>
        private static Icon BuildAppIcon()
        {
            // Any exception from path lookup or extraction is caught, so the file and rendered
            // fallbacks still get a chance.
            try
            {
                string exe = Application.ExecutablePath;
                if (!string.IsNullOrEmpty(exe))
                {
                    using (Icon extracted = Icon.ExtractAssociatedIcon(exe))
                    {
                        if (extracted != null)
                            return (Icon)extracted.Clone();
                    }
                }
            }
            catch
            {
                // ignore
            }

            // The path is resolved against the application base directory, not the current working
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "telrevio.ico");
            if (File.Exists(path))
            {
                using (Icon loaded = new Icon(path))
                    return (Icon)loaded.Clone();
            }

            return BuildAppIconFromBytes();
        }

        private static Icon BuildAppIconFromBytes()
        {
            byte[] icoBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                // The rendered icon carries three sizes so Windows can choose a close match for
                // each place it shows the icon.
                WriteIcoStream(ms, new[] { 16, 32, 48 });
                icoBytes = ms.ToArray();
            }

            // A fresh stream is needed because the BinaryWriter in WriteIcoStream closes the first
            // one, while ToArray still works on a closed MemoryStream.
            using (MemoryStream load = new MemoryStream(icoBytes))
            using (Icon loaded = new Icon(load))
                return (Icon)loaded.Clone();
        }

        private static void WriteIcoStream(Stream stream, int[] sizes)
        {
            // Every image is rendered and encoded first so its byte length is known before the
            // directory that records it is written.
            int count = sizes.Length;
            var images = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                using (Bitmap bmp = RenderLogoBitmap(sizes[i]))
                    images[i] = BitmapToPngBytes(bmp);
            }

            // Disposing the writer also closes the caller's stream, so callers read the data only
            // through something like ToArray.
            using (BinaryWriter bw = new BinaryWriter(stream))
            {
                // ICO header: reserved 0, type 1 for icon, then the image count.
                bw.Write((ushort)0);
                bw.Write((ushort)1);
                bw.Write((ushort)count);

                // Image data starts after the 6-byte header and one 16-byte entry per image, which
                // is 54 for three sizes.
                int offset = 6 + 16 * count;
                for (int i = 0; i < count; i++)
                {
                    int s = sizes[i];
                    // Width and height are single bytes, and 0 stands for 256.
                    bw.Write((byte)(s >= 256 ? 0 : s));
                    bw.Write((byte)(s >= 256 ? 0 : s));
                    // Colour count 0 and reserved 0, then 1 plane and 32 bits per pixel.
                    bw.Write((byte)0);
                    bw.Write((byte)0);
                    bw.Write((ushort)1);
                    bw.Write((ushort)32);
                    bw.Write((uint)images[i].Length);
                    bw.Write((uint)offset);
                    // Each entry's offset is the previous offset plus the previous image length: a
                    // 500-byte first image puts the second at 554.
                    offset += images[i].Length;
                }

                // Image bytes follow in the same order as the directory entries, which keeps the
                // offsets valid.
                for (int i = 0; i < count; i++)
                    bw.Write(images[i]);
            }
        }

        private static Bitmap RenderLogoBitmap(int size)
        {
            // ARGB cleared to transparent so the area outside the rounded corners stays
            // see-through.
            Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                DrawLogo(g, new Rectangle(0, 0, size, size), true);
            }

            return bmp;
        }

        private static byte[] BitmapToPngBytes(Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // ICO entries may hold PNG data, and the directory points at these bytes directly.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
