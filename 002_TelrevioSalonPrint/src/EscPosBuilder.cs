/*
 * Collects ESC/POS printer command bytes in a list through chained calls, each returning the same
 * builder, and hands them out as an array from Build. The constructor fixes the characters per
 * line, which Separator and Columns use to fill or pad a row. Text is written one byte per
 * character, so only characters up to 255 print as themselves. Callers start with Init, since ESC
 * @ resets the printer to its default modes.
 */
using System;
using System.Collections.Generic;

namespace Telrevio.Salon.Print
{
    /// <summary>ESC/POS commands for thermal printers (58 mm / 80 mm).</summary>
    public sealed class EscPosBuilder
    {
        private readonly List<byte> _bytes = new List<byte>();
        private readonly int _lineWidth;

        public EscPosBuilder(int paperWidth)
        {
            // Any width other than 58 or 80 is treated as 80, so it gets 48 columns.
            if (paperWidth != 58 && paperWidth != 80) paperWidth = 80;
            _lineWidth = paperWidth == 58 ? 32 : 48;
        }

        public EscPosBuilder Init()
        {
            _bytes.Add(0x1B); _bytes.Add(0x40);
            return this;
        }

        public EscPosBuilder AlignLeft()
        {
            _bytes.Add(0x1B); _bytes.Add(0x61); _bytes.Add(0x00);
            return this;
        }

        public EscPosBuilder AlignCenter()
        {
            _bytes.Add(0x1B); _bytes.Add(0x61); _bytes.Add(0x01);
            return this;
        }

        public EscPosBuilder Bold(bool on)
        {
            _bytes.Add(0x1B); _bytes.Add(0x45); _bytes.Add(on ? (byte)0x01 : (byte)0x00);
            return this;
        }

        public EscPosBuilder DoubleHeight(bool on)
        {
            // GS ! with 0x11 sets both the width and height bits, so text is doubled in both
            // directions until this is called with false.
            _bytes.Add(0x1D); _bytes.Add(0x21); _bytes.Add(on ? (byte)0x11 : (byte)0x00);
            return this;
        }

        public EscPosBuilder Feed(int lines)
        {
            for (var i = 0; i < lines; i++) _bytes.Add(0x0A);
            return this;
        }

        public EscPosBuilder Line(string text)
        {
            AppendLatin1(text ?? string.Empty);
            _bytes.Add(0x0A);
            return this;
        }

        public EscPosBuilder Separator(char ch)
        {
            return Line(new string(ch, _lineWidth));
        }

        public EscPosBuilder Columns(string left, string right)
        {
            left = left ?? string.Empty;
            right = right ?? string.Empty;
            var maxLeft = _lineWidth - right.Length - 1;
            // Left text is shortened to fit; for 48 columns and a 10-character right side, maxLeft
            // is 37, so the left becomes its first 34 characters plus "...", 37 wide.
            if (left.Length > maxLeft && maxLeft > 3)
                left = left.Substring(0, maxLeft - 3) + "...";
            // At least one space always separates the two sides, even when their combined length
            // already exceeds the line width.
            var spaces = Math.Max(1, _lineWidth - left.Length - right.Length);
            return Line(left + new string(' ', spaces) + right);
        }

        public EscPosBuilder Cut()
        {
            // GS V 0 asks for a full cut after the fed lines.
            _bytes.Add(0x1D); _bytes.Add(0x56); _bytes.Add(0x00);
            return this;
        }

        public byte[] Build()
        {
            return _bytes.ToArray();
        }

        private void AppendLatin1(string text)
        {
            foreach (var c in text)
            {
                var code = (int)c;
                // Characters above 255 become 63, the '?' character, so each character always
                // yields exactly one byte.
                _bytes.Add(code <= 255 ? (byte)code : (byte)63);
            }
        }
    }
}
