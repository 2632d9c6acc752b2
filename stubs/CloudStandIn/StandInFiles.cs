// Stand-in for the Telrevio cloud backend (the real one can't be had here): the files it serves, made on request:
// a one-page PDF for each issued document and a PNG for each dish image or logo named in the seed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CloudStandIn;

internal static class StandInFiles
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    public static byte[] Pdf(D restaurant, D doc)
    {
        var type = J.S(doc, "type");
        var lines = new List<string>
        {
            J.S(restaurant, "name"),
            type == "INTERNAL_TICKET" ? "TICKET INTERNO (no válido como factura)" : type.Replace('_', ' '),
            "Punto de venta: " + (J.I(doc, "puntoVenta") ?? 0).ToString("D4") + "   Comprobante Nº " + (J.I(doc, "numero") ?? 0).ToString("D8"),
            "Fecha: " + J.S(doc, "issuedAt"),
            "Cliente: " + (J.S(doc, "customerName") ?? "Consumidor final") +
                (J.S(doc, "customerDocNumber") == null ? "" : "   " + J.S(doc, "customerDocType") + " " + J.S(doc, "customerDocNumber")),
            ""
        };
        foreach (D item in J.L(doc, "items"))
            lines.Add(J.S(item, "quantity") + " x " + J.S(item, "name") + "  (" + Money(J.M(item, "unitPrice")) + ")   " +
                      Money(J.M(item, "unitPrice") * (J.I(item, "quantity") ?? 1)));
        lines.Add("");
        lines.Add("Subtotal: " + Money(J.M(doc, "subtotal")));
        if (J.M(doc, "discount") != 0) lines.Add("Descuento pago " + J.S(doc, "paymentMethod") + ": -" + Money(J.M(doc, "discount")));
        lines.Add("TOTAL: " + Money(J.M(doc, "total")));
        if (J.S(doc, "cae") != null) lines.Add("CAE: " + J.S(doc, "cae") + "   Vto. CAE: " + J.S(doc, "caeVencimiento"));

        var content = new StringBuilder("BT /F1 11 Tf 15 TL 50 790 Td\n");
        foreach (var line in lines)
            content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        content.Append("ET");
        var stream = Latin1.GetBytes(content.ToString());

        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        Write(pdf, "%PDF-1.4\n");
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            Write(pdf, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        offsets.Add(pdf.Length);
        Write(pdf, "5 0 obj\n<< /Length " + stream.Length + " >>\nstream\n");
        pdf.Write(stream, 0, stream.Length);
        Write(pdf, "\nendstream\nendobj\n");
        var xref = pdf.Length;
        var table = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append(offset.ToString("D10")).Append(" 00000 n \n");
        Write(pdf, table + "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return pdf.ToArray();
    }

    private static string Money(decimal amount) => "$ " + amount.ToString("#,0.00", CultureInfo.InvariantCulture);

    private static void Write(Stream s, string text)
    {
        var bytes = Latin1.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }

    /// <summary>A 96×96 tile in a colour taken from the label, with its first letter.</summary>
    public static byte[] Png(string label)
    {
        var hash = 0;
        foreach (var c in label) hash = hash * 31 + c;
        using (var bmp = new Bitmap(96, 96))
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 44, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var png = new MemoryStream())
        {
            g.Clear(Color.FromArgb(60 + (hash & 0x7F), 60 + ((hash >> 7) & 0x7F), 60 + ((hash >> 14) & 0x7F)));
            var letter = label.Substring(0, 1).ToUpperInvariant();
            var size = g.MeasureString(letter, font);
            g.DrawString(letter, font, Brushes.White, (96 - size.Width) / 2, (96 - size.Height) / 2);
            bmp.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
    }
}
