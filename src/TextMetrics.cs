/*
 * Measures text in millimetres the way the label draws it: a WPF TextBlock with the same font,
 * size, weight and wrapping is laid out and its desired size converted from 96-per-inch pixels. If
 * creating or measuring it throws, a character-count estimate is used instead. Either way each
 * side is at least 1 mm, plus a fixed reserve. ImportResult carries an imported document with its
 * warnings and source format name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalveNex
{
    // Textmaße wie beim Zeichnen: gemessen mit einem TextBlock. Lässt sich keiner
    // anlegen, gilt eine Schätzung als Rückfall.
    public static class TextMetrics
    {
        /// <summary>
        /// Millimetres added to both width and height of every measurement.
        /// </summary>
        public const double Reserve = 0.4;

        public static void Measure(string text, double fontSizePt, bool bold, out double widthMm, out double heightMm)
        {
            // Passes width 0, so lines never wrap, and no font name.
            Measure(text, fontSizePt, bold, 0, null, out widthMm, out heightMm);
        }

        /// <summary>Breite und Höhe des Textes in Millimetern. Mit Breite wird am Wort
        /// umbrochen, ohne Breite nie. Dazu kommt eine kleine Reserve.</summary>
        public static void Measure(string text, double fontSizePt, bool bold, double maxWidthMm,
            out double widthMm, out double heightMm)
        {
            Measure(text, fontSizePt, bold, maxWidthMm, null, out widthMm, out heightMm);
        }

        public static void Measure(string text, double fontSizePt, bool bold, double maxWidthMm,
            string schrift, out double widthMm, out double heightMm)
        {
            // Line endings are unified so "\r\n" counts as one break; empty text is measured as
            // one space so it still gets one line's height.
            string body = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (body.Length == 0) body = " ";
            // Points to WPF pixels at 96 per inch: 12 pt becomes 16 px.
            double px = Fmt.Clamp(fontSizePt, 1, 300) * 96.0 / 72.0;
            try
            {
                var tb = new TextBlock
                {
                    Text = body,
                    FontFamily = new FontFamily(Render.SchriftName(schrift) ?? "Segoe UI"),
                    FontSize = px,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap
                };
                if (maxWidthMm > 0)
                {
                    double widthPx = maxWidthMm * 96.0 / 25.4;
                    // The measure constraint makes the TextBlock wrap at words inside that width,
                    // while a shorter text keeps its own width.
                    tb.Measure(new Size(widthPx, double.PositiveInfinity));
                }
                else
                {
                    tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                }
                widthMm = tb.DesiredSize.Width * 25.4 / 96.0;
                heightMm = tb.DesiredSize.Height * 25.4 / 96.0;
                // The reported width never exceeds maxWidthMm.
                if (maxWidthMm > 0 && widthMm > maxWidthMm) widthMm = maxWidthMm;
            }
            catch (Exception)
            {
                // Schätzung, wenn sich kein TextBlock messen lässt
                int lines = 1, widest = 0, current = 0;
                foreach (char c in body)
                {
                    if (c == '\n') { lines++; if (current > widest) widest = current; current = 0; }
                    else current++;
                }
                if (current > widest) widest = current;
                // Estimate of 0.52 em per character and 1.28 em per line: 10 characters at 12 pt
                // (16 px) give 83.2 px ≈ 22.0 mm wide and 20.48 px ≈ 5.4 mm high.
                widthMm = widest * px * 0.52 * 25.4 / 96.0;
                heightMm = lines * px * 1.28 * 25.4 / 96.0;
                // Zu lange Zeilen umbrechen: die Höhe entsprechend vervielfachen
                if (maxWidthMm > 0 && widthMm > maxWidthMm)
                {
                    // Height is multiplied by the rounded-up number of widths needed: 22 mm at a
                    // 10 mm limit becomes three lines.
                    heightMm = heightMm * Math.Ceiling(widthMm / maxWidthMm);
                    widthMm = maxWidthMm;
                }
            }
            // NaN, Unendlich oder nicht positiv: auf 1 mm setzen.
            if (double.IsNaN(widthMm) || double.IsInfinity(widthMm) || widthMm <= 0) widthMm = 1;
            if (double.IsNaN(heightMm) || double.IsInfinity(heightMm) || heightMm <= 0) heightMm = 1;
            // The reserve comes after the 1 mm floor, so the smallest result is 1.4 mm.
            widthMm += Reserve;
            heightMm += Reserve;
        }
    }

    public sealed class ImportResult
    {
        public LabelDocument Document;
        public List<string> Warnings;
        public string SourceFormat;
        /// <summary>
        /// Warnings starts empty and SourceFormat as an empty string, so neither needs a null
        /// check; Document stays null until a reader sets it.
        /// </summary>
        public ImportResult() { Warnings = new List<string>(); SourceFormat = ""; }
    }
}
