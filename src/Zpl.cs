/*
 * Reads ZPL or EPL printer code and builds a LabelDocument inside an ImportResult, converting
 * every position and size from printer dots to millimetres with dots / dpi * 25.4. Parse picks the
 * dialect by regex sniffing and tries ZPL first. Each parser reads the width and length commands,
 * guesses the dpi with GuessDpi, and sets the document size through Size before any item is
 * created. ZPL is scanned command by command, and state such as origin, font and barcode settings
 * carries forward into the next ^FD; EPL is read line by line, and each line stands alone. Both
 * stop at 499 items, collect unknown commands, add warnings at the end and throw if nothing
 * printable was found.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace RalveNex
{
    // Einlesen von ZPL und EPL. Bekannte einfache Befehle werden uebersetzt,
    // nicht ausgewertete Befehle ergeben am Ende eine Warnung.
    public static class Zpl
    {
        // Die Druckeraufloesung steht nicht in der Datei. Geraten wird sie aus der Druckbreite.
        private static readonly double[] KnownWidths = { 812, 832, 1200, 1218, 1240, 1600, 1664, 2400, 2456 };
        /// <summary>
        /// The two arrays are parallel: entry t of KnownWidths maps to entry t of KnownDpi, so they
        /// must keep the same length and order.
        /// </summary>
        private static readonly double[] KnownDpi    = { 203, 203, 300,  300,  300,  600,  600,  600,  600  };

        /// <summary>
        /// Returns the dpi of the first known width that lies within one percent either side,
        /// otherwise 0, which callers treat as unknown. Example: ^PW820 lies inside 803.88 to
        /// 820.12 around 812, so the result is 203. A missing width of 0 matches nothing.
        /// </summary>
        private static double GuessDpi(double widthDots)
        {
            for (var t = 0; t < KnownWidths.Length; t++)
            {
                if (widthDots >= KnownWidths[t] * 0.99 && widthDots <= KnownWidths[t] * 1.01) return KnownDpi[t];
            }
            return 0;
        }

        private const double DefaultDpi = 203;
        // Anteil der Fonthoehe oberhalb der Grundlinie.
        private const double Ascent = 0.78;

        /// <summary>
        /// Any one of ^XA, ^FO followed by a digit, or ^FD anywhere in the text is enough; the
        /// match is case-sensitive.
        /// </summary>
        public static bool LooksZpl(string text)
        {
            return Regex.IsMatch(text, @"\^XA") || Regex.IsMatch(text, @"\^FO[0-9]") || Regex.IsMatch(text, @"\^FD");
        }

        public static bool LooksEpl(string text)
        {
            // Multiline anchors check each line start: A or B followed by three comma-separated
            // numbers, a q or Q size line, or an LO line.
            return Regex.IsMatch(text, @"(?m)^\s*[AB][0-9]+,[0-9]+,[0-9]") || Regex.IsMatch(text, @"(?m)^\s*[qQ][0-9]") || Regex.IsMatch(text, @"(?m)^\s*LO[0-9]+,");
        }

        public static ImportResult Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) throw new Exception("Die Datei enthaelt keinen Druckercode.");
            // A text that matches both dialects is parsed as ZPL, because ZPL is checked first.
            if (LooksZpl(text)) return ParseZpl(text);
            if (LooksEpl(text)) return ParseEpl(text);
            throw new Exception("Diese Datei enthaelt weder ZPL- noch EPL-Befehle, die dieses Programm kennt. Bitte eine Datei mit ^XA/^FD (ZPL) oder A.../B... (EPL) waehlen.");
        }

        // --- Zebra ZPL --------------------------------------------------------------------
        private static ImportResult ParseZpl(string text)
        {
            var result = new ImportResult();
            result.SourceFormat = "ZPL";
            // The warnings list belongs to the result, so every Fmt helper that receives it writes
            // straight into what the caller gets back.
            var warnings = result.Warnings;

            var doc = new LabelDocument();
            doc.Name = "ZPL-Etikett";
            result.Document = doc;

            double printWidth = 0, labelLength = 0;
            // Only the first ^PW, ^LL and ^LH in the whole text are used; the scan loop later
            // ignores these codes.
            var m = Regex.Match(text, @"\^PW([0-9]{1,5})");
            if (m.Success) printWidth = Fmt.Number(m.Groups[1].Value, 0);
            m = Regex.Match(text, @"\^LL([0-9]{1,5})");
            if (m.Success) labelLength = Fmt.Number(m.Groups[1].Value, 0);

            double homeX = 0, homeY = 0;
            m = Regex.Match(text, @"\^LH([0-9]{1,5}),([0-9]{1,5})");
            // The ^LH home offset is added to every ^FO and ^FT origin below.
            if (m.Success) { homeX = Fmt.Number(m.Groups[1].Value, 0); homeY = Fmt.Number(m.Groups[2].Value, 0); }

            double dpi = GuessDpi(printWidth);
            var dpiKnown = dpi > 0;
            if (!dpiKnown) dpi = DefaultDpi;
            m = Regex.Match(text, @"\^JM([AB])");
            // ^JMB halves the dpi, so each dot counts twice as many millimetres. For example, 203
            // becomes 101.5.
            if (m.Success && m.Groups[1].Value == "B") dpi = dpi / 2;

            Fmt.Warn(warnings, Fmt.Important, dpiKnown ?
                Language.L("ZPL nennt die Auflösung des Druckers nicht. Es wurde mit {0} dpi gerechnet, abgeleitet aus der Druckbreite ^PW{1}. Löst der Drucker anders auf, stimmt keines der Maße.", dpi.ToString("0"), printWidth.ToString("0")) :
                Language.L("ZPL nennt die Auflösung des Druckers nicht. Es wurde mit {0} dpi gerechnet. Löst der Drucker anders auf, stimmt keines der Maße.", dpi.ToString("0")));
            // Width falls back to 100 mm and height to 60 mm. A missing command gives 0 dots and
            // therefore always takes the fallback.
            doc.Width = Size(printWidth, dpi, 100, Fmt.MaxWidth, warnings, true);
            doc.Height = Size(labelLength, dpi, 60, Fmt.MaxHeight, warnings, false);

            // Zustand, der zwischen ^FO/^A/^CF/^BC und ^FD weitergegeben wird.
            double originX = 0, originY = 0;
            double fontHeight = 0, fontWidth = 0;
            // These defaults hold until ^BY or a barcode command changes them, and they then
            // persist for all later fields.
            double moduleWidth = 2, barHeight = 40;
            // A barcode command sets pendingBarcode and the next ^FD consumes it. While it is
            // null, ^FD produces a text item.
            string pendingBarcode = null;
            bool fieldTextFromTop = false;
            // Only ^BC and ^BE change human, so its value carries over to later barcodes of other
            // types.
            bool human = true;
            // ^FH arms hex decoding for the next ^FD only. The escape character defaults to
            // underscore.
            bool hexIndic = false;
            char escape = '_';
            var skipped = new List<string>();
            int i = 0;
            bool capped = false, rotated = false;

            while (i < text.Length)
            {
                // Scanning stops once 499 items exist, and capped later produces the truncation
                // warning.
                if (doc.Items.Count >= 499) { capped = true; break; }
                var c = text[i];
                // Characters outside commands, such as line breaks between commands, are stepped
                // over one by one.
                if (c != '^' && c != '~') { i++; continue; }
                if (i + 1 >= text.Length) break;

                // Zwei Buchstaben sind ein Befehl, ^A9 und ^A0 zaehlen jeweils fuer sich.
                var code = text.Substring(i + 1, Math.Min(2, text.Length - i - 1)).ToUpperInvariant();
                var start = i + 1 + code.Length;
                // A command with nothing after its code at the very end of the text ends the scan.
                if (start >= text.Length) break;

                var end = start;
                // For ^FD the body ends at ^FS or at the next ^ or ~, whichever comes first, so
                // field data cannot contain those characters.
                if (code == "FD")
                {
                    var fs = text.IndexOf("^FS", start, StringComparison.OrdinalIgnoreCase);
                    var next = text.IndexOfAny(new[] { '^', '~' }, start);
                    end = fs >= 0 ? fs : (next >= 0 ? next : text.Length);
                    if (next >= 0 && next < end) end = next;
                }
                else
                {
                    var next = text.IndexOfAny(new[] { '^', '~' }, start);
                    end = next < 0 ? text.Length : next;
                }
                var body = text.Substring(start, Math.Max(0, end - start));
                var p = body.Split(',');

                // ^FO and ^FT both set the origin; the FT flag changes only how Y is computed at
                // the next ^FD.
                if (code == "FO" || code == "FT")
                {
                    originX = Fmt.Number(Part(p, 0), 0) + homeX;
                    originY = Fmt.Number(Part(p, 1), 0) + homeY;
                    fieldTextFromTop = code == "FT";
                }
                else if (code.Length == 2 && code[0] == 'A')
                {
                    // Rotation is only reported. Items are always created unrotated.
                    if (Turned(Part(p, 0))) rotated = true;
                    fontHeight = Fmt.Number(Part(p, 1), 0);
                    fontWidth = Fmt.Number(Part(p, 2), 0);
                }
                else if (code == "FW")
                {
                    if (Turned(Part(p, 0))) rotated = true;
                }
                else if (code == "CF")
                {
                    // For ^CF the first parameter, the font, is not read; only height and width
                    // are used.
                    fontHeight = Fmt.Number(Part(p, 1), 0);
                    fontWidth = Fmt.Number(Part(p, 2), 0);
                }
                else if (code == "BY")
                {
                    moduleWidth = Fmt.Number(Part(p, 0), 2);
                    var height = Fmt.Number(Part(p, 2), 0);
                    // A bar height of zero or less keeps the earlier value.
                    if (height > 0) barHeight = height;
                }
                else if (code == "BC" || code == "BE" || code == "BQ" || code == "B3" || code == "B8" || code == "BU" || code == "BX")
                {
                    if (code == "BC") pendingBarcode = "Code128";
                    else if (code == "BE") pendingBarcode = "EAN13";
                    else if (code == "B8") pendingBarcode = "EAN8";
                    else if (code == "BQ") pendingBarcode = "QR";
                    else if (code == "B3") pendingBarcode = "Code39";
                    else { pendingBarcode = "Code128"; Fmt.CodeartErsetzt(warnings, "^" + code); }
                    // The second parameter is taken as the bar height whenever it is positive, for
                    // every code in this branch but ^BQ and ^BX, where it is the QR model and the
                    // Data Matrix module size.
                    var barH = Fmt.Number(Part(p, 1), 0);
                    if (barH > 0 && code != "BQ" && code != "BX") barHeight = barH;
                    if (code == "BC" || code == "BE")
                    {
                        var printCode = Part(p, 2);
                        // Only a literal N turns the human-readable text off; an empty or missing
                        // value leaves it on.
                        human = printCode != "N";
                    }
                }
                else if (code == "GB")
                {
                    var width = Fmt.Number(Part(p, 0), 0);
                    var height = Fmt.Number(Part(p, 1), 0);
                    var thickness = Fmt.Number(Part(p, 2), 1);
                    if (thickness < 1) thickness = 1;
                    var item = new LabelItem();
                    var line = width <= thickness || height <= thickness;
                    item.Kind = line ? "Linie" : "Rechteck";
                    item.Text = "";
                    item.X = originX / dpi * 25.4;
                    item.Y = originY / dpi * 25.4;
                    item.Width = Math.Max(width, thickness) / dpi * 25.4;
                    item.Height = Math.Max(height, thickness) / dpi * 25.4;
                    if (line)
                    {
                        if (width <= thickness) item.Width = thickness / dpi * 25.4;
                        if (height <= thickness) item.Height = thickness / dpi * 25.4;
                    }
                    // Every item goes through Fmt.Place before it is added, in both parsers.
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (code == "FH")
                {
                    hexIndic = true;
                    // The first character of the ^FH body becomes the escape, unless the body is
                    // empty or starts with whitespace.
                    escape = body.Length > 0 && !char.IsWhiteSpace(body[0]) ? body[0] : '_';
                }
                else if (code == "FD")
                {
                    var value = body.Replace("\\&", "\n");
                    // Hex decoding is reset after one field, so a later ^FD without its own ^FH is
                    // read literally.
                    if (hexIndic) { value = Hex(value, escape); hexIndic = false; }
                    var item = new LabelItem();
                    if (pendingBarcode != null)
                    {
                        item.Kind = pendingBarcode;
                        item.Text = value.Trim();
                        if (item.Kind == "QR")
                        {
                            // ZPL legt im Feld Fehlerkorrektur und Modusangabe "Q,A,..." ab,
                            // der Code erwartet nur den Inhalt.
                            var q = Regex.Match(item.Text, @"^[HQMLhqml][AaMm]?,");
                            // Example: "QA,12345" becomes "12345".
                            if (q.Success) item.Text = item.Text.Substring(q.Length);
                        }
                        if (item.Text.Length == 0) item.Text = "000123";
                        // Ean may change the kind to Code128 and may append a check digit to
                        // item.Text.
                        if (item.Kind == "EAN13") item.Kind = Ean(item, warnings);
                        if (item.Kind == "Code39" && !Fmt.Code39Moeglich(item.Text))
                        {
                            item.Kind = "Code128";
                            Fmt.Code39Ersetzt(warnings);
                        }
                        item.Height = barHeight / dpi * 25.4;
                        // A QR code is square. A linear barcode takes its width from the module
                        // count times the module width, with at least one dot per module.
                        item.Width = item.Kind == "QR" ? item.Height : BarWidthMm(item, Math.Max(1, moduleWidth), dpi);
                        if (item.Kind == "QR") item.Width = item.Height = Math.Max(item.Height, 10);
                        // The bar height is kept before the human-readable text enlarges the item,
                        // so the ^FT position below uses the bars alone.
                        var barcodeHeight = item.Height;
                        if (human && item.Kind != "QR")
                        {
                            item.Klartext = true;
                            item.Height = Render.HoeheMitKlartext(barcodeHeight);
                        }
                        item.X = originX / dpi * 25.4;
                        // With ^FT the origin is the bottom of the bars, so the top is the origin
                        // minus the bar height.
                        item.Y = fieldTextFromTop ? originY / dpi * 25.4 - barcodeHeight : originY / dpi * 25.4;
                        pendingBarcode = null;
                    }
                    else
                    {
                        item.Kind = "Text";
                        item.Text = value.Length == 0 ? " " : value;
                        // Without ^A or ^CF the cell is 20 dots high. Example: 30 dots at 203 dpi
                        // gives 30 / 203 * 72 = 10.64 pt.
                        var cellHeight = fontHeight > 0 ? fontHeight : 20;
                        item.FontSize = Fmt.Clamp(cellHeight / dpi * 72, 1, 300);
                        double w, h;
                        TextMetrics.Measure(item.Text, item.FontSize, false, out w, out h);
                        // Eine angegebene Zeichenbreite kann das Feld breiter machen.
                        if (fontWidth > 0)
                        {
                            // Example: 10 characters at a width of 20 dots and 203 dpi give 25.02
                            // mm.
                            var squeezed = (item.Text.Length * fontWidth) / dpi * 25.4;
                            if (squeezed > w) w = squeezed;
                        }
                        item.Width = w;
                        item.Height = h;
                        item.X = originX / dpi * 25.4;
                        // ^FT gibt die Grundlinie der letzten Zeile an (siehe Ascent).
                        var lines = 1;
                        foreach (var ch in item.Text) if (ch == '\n') lines++;
                        // With ^FT, the top is the baseline minus the ascent share of the cell and
                        // minus one line height (h / lines) for each extra line. Example: one
                        // line, 30 dots, origin 300 at 203 dpi: 37.54 − 2.93 = 34.61 mm.
                        item.Y = fieldTextFromTop
                            ? (originY / dpi * 25.4 - cellHeight * Ascent / dpi * 25.4 - (lines - 1) * h / lines)
                            : (originY / dpi * 25.4);
                    }
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (code != "XA" && code != "XZ" && code != "FS" && code != "PW" && code != "LL" &&
                         code != "LH" && code != "JM" && code != "CI" && code != "PR" && code != "MD" &&
                         code != "MN" && code != "MM" && code != "PQ" && code != "LS" && code != "FR" &&
                         code != "PO" && code != "XG" && code != "CC" && code.Trim().Length > 0 &&
                         !skipped.Contains(code))
                {
                    skipped.Add(code);
                }

                // The scan continues at end. After ^FD that is the ^FS, which the next pass treats
                // as an ignored command.
                i = end;
                if (i <= start - 1) i = start; // sicherheitshalber vorwaerts
            }

            if (capped) Fmt.Abgeschnitten(warnings, doc.Items.Count);
            if (rotated) Fmt.Gedreht(warnings);
            // At most 20 codes are listed in the warning.
            if (skipped.Count > 0) Fmt.Warn(warnings, Language.L("Diese ZPL-Befehle wurden nicht ausgewertet und fehlen im Etikett: {0}.", "^" + string.Join(", ^", skipped.Take(20).ToArray())));
            // The exception is thrown after warnings were collected, so with no items the caller
            // gets no result at all.
            if (doc.Items.Count == 0) throw new Exception("In dieser ZPL-Datei wurde kein druckbarer Inhalt gefunden.");
            Fmt.Overlaps(doc, warnings);
            Fmt.Order(warnings);
            return result;
        }

        private static string Part(string[] parts, int index)
        {
            // A missing position yields an empty string, and every present value is trimmed.
            return index < parts.Length ? parts[index].Trim() : "";
        }

        private static double BarWidthMm(LabelItem item, double moduleDots, double dpi)
        {
            // If Render.Modulzahl gives zero or less, an estimate from the text length is used.
            // Example: 5 characters give 11 * 8 + 13 = 101 modules.
            var modules = Render.Modulzahl(item.Kind, item.Text, null);
            if (modules <= 0) modules = 11 * (item.Text.Length + 3) + 13;
            // A quiet zone is added on both sides before the total is converted to millimetres.
            var dots = modules + 2 * Render.Ruhezone(item.Kind);
            return (dots * moduleDots) / dpi * 25.4;
        }

        // Die Ausrichtungen R, I und B sind gedreht.
        private static bool Turned(string field)
        {
            // Only the first character counts, so N, an empty value or any other letter counts as
            // not rotated.
            if (string.IsNullOrEmpty(field)) return false;
            var o = char.ToUpperInvariant(field[0]);
            return o == 'R' || o == 'I' || o == 'B';
        }

        // _41 wird zum Byte 0x41. Die Bytes werden als UTF-8 gelesen, geht das nicht, als Windows-1252.
        private static string Hex(string data, char escape)
        {
            // Without any escape character the text is returned unchanged, without the byte round
            // trip.
            if (data.IndexOf(escape) < 0) return data;
            var raw = new List<byte>();
            for (var pos = 0; pos < data.Length; pos++)
            {
                int hi, lo;
                // An escape followed by two hex digits becomes one byte. An escape without two hex
                // digits is kept as a literal character.
                if (data[pos] == escape && pos + 2 < data.Length && (hi = Digit(data[pos + 1])) >= 0 && (lo = Digit(data[pos + 2])) >= 0)
                {
                    raw.Add((byte)(hi * 16 + lo));
                    pos += 2;
                }
                else
                {
                    // Characters that are not escapes are added as their UTF-8 bytes, so plain
                    // text mixed with escapes survives.
                    foreach (var b in Encoding.UTF8.GetBytes(data[pos].ToString())) raw.Add(b);
                }
            }
            var bytes = raw.ToArray();
            // The strict UTF-8 decoder throws on invalid byte sequences. The same bytes are then
            // read as Windows-1252. Example: "_C3_A4" decodes as UTF-8 to "ä", and a lone "_E4"
            // falls back to 1252 and also gives "ä".
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(bytes); }
        }

        private static int Digit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            // Returns -1 for anything that is not a hexadecimal digit, which makes the check in
            // Hex fail.
            return -1;
        }

        // EAN-13 verlangt 12 oder 13 Ziffern. Mit 12 wird die Pruefziffer ergaenzt,
        // damit die unter dem Balken gezeigte Zahl stimmt.
        private static string Ean(LabelItem item, List<string> warnings)
        {
            // Returns the kind to use and may change item.Text. Twelve digits get a check digit, a
            // valid 13-digit code is kept, and anything else becomes Code128 with a warning.
            var t = item.Text;
            if (Regex.IsMatch(t, @"^[0-9]{12}$"))
            {
                var check = Fmt.EanCheckDigit(t);
                // The check digit is appended as its character.
                item.Text = t + (char)('0' + check);
                Fmt.EanErgaenzt(warnings, t, check);
                return "EAN13";
            }
            if (Fmt.EanValid(t)) return "EAN13";
            Fmt.EanUngueltig(warnings, t);
            return "Code128";
        }

        private static double Size(double dots, double dpi, double fallback, double limit, List<string> warnings, bool breite)
        {
            // Example: ^PW812 at 203 dpi gives exactly 101.6 mm. Anything below 5 mm or above the
            // limit takes the fallback, and breite selects the width or the height message.
            var mm = dots / dpi * 25.4;
            if (mm < 5 || mm > limit)
            {
                Fmt.Warn(warnings, breite ? Language.L("Die Breite des Etiketts steht nicht in der Datei. Es wurden {0} mm angenommen.", fallback.ToString("0")) : Language.L("Die Höhe des Etiketts steht nicht in der Datei. Es wurden {0} mm angenommen.", fallback.ToString("0")));
                return fallback;
            }
            return Math.Round(mm, 2);
        }

        // --- Zebra EPL --------------------------------------------------------------------
        private static ImportResult ParseEpl(string text)
        {
            var result = new ImportResult();
            result.SourceFormat = "EPL";
            var warnings = result.Warnings;

            var doc = new LabelDocument();
            doc.Name = "EPL-Etikett";
            result.Document = doc;

            double printWidth = 0, labelLength = 0;
            var m = Regex.Match(text, @"(?m)^\s*q([0-9]{1,5})");
            if (m.Success) printWidth = Fmt.Number(m.Groups[1].Value, 0);
            m = Regex.Match(text, @"(?m)^\s*Q([0-9]{1,5})");
            if (m.Success) labelLength = Fmt.Number(m.Groups[1].Value, 0);

            // EPL has no ^JM counterpart here, so the guessed dpi is never halved.
            var guessed = GuessDpi(printWidth);
            var dpiKnown = guessed > 0;
            var dpi = dpiKnown ? guessed : DefaultDpi;
            Fmt.Warn(warnings, Fmt.Important, dpiKnown ?
                Language.L("EPL nennt die Auflösung des Druckers nicht. Es wurde mit {0} dpi gerechnet, abgeleitet aus der Druckbreite q{1}. Löst der Drucker anders auf, stimmt keines der Maße.", dpi.ToString("0"), printWidth.ToString("0")) :
                Language.L("EPL nennt die Auflösung des Druckers nicht. Es wurde mit {0} dpi gerechnet. Löst der Drucker anders auf, stimmt keines der Maße.", dpi.ToString("0")));
            doc.Width = Size(printWidth, dpi, 100, Fmt.MaxWidth, warnings, true);
            doc.Height = Size(labelLength, dpi, 60, Fmt.MaxHeight, warnings, false);

            var skipped = new List<string>();
            bool capped = false, rotated = false;
            // Splitting on \n alone works for CRLF files because \r is trimmed on the next line.
            foreach (var raw in text.Split('\n'))
            {
                if (doc.Items.Count >= 499) { capped = true; break; }
                var line = raw.Trim('\r', ' ', '\t');
                if (line.Length == 0) continue;
                var type = line[0];

                // Der Inhalt steht zwischen dem ersten und dem letzten Anfuehrungszeichen.
                var where = line.IndexOf('"');
                var quoted = "";
                // A quote in first position is not taken as content, because where must be greater
                // than 0.
                if (where > 0)
                {
                    var last = line.LastIndexOf('"');
                    if (last > where) quoted = line.Substring(where + 1, last - where - 1);
                }
                // The head is everything after the command letter up to the first quote, and it is
                // split into the numeric parameters.
                var head = where > 0 ? line.Substring(1, where - 1) : line.Substring(1);
                var p = head.Split(',');

                // An A line needs at least six parameters. The fourth is the font number, and the
                // sixth multiplies the cell height.
                if (type == 'A' && p.Length >= 6)
                {
                    var item = new LabelItem();
                    item.Kind = "Text";
                    item.Text = quoted.Length == 0 ? " " : quoted;
                    var x = Fmt.Number(Part(p, 0), 0);
                    var y = Fmt.Number(Part(p, 1), 0);
                    var font = (int)Fmt.Number(Part(p, 3), 1);
                    var hMul = Math.Max(1, Fmt.Number(Part(p, 5), 1));
                    var cellHeight = EplFont(font) * hMul;
                    // The factor 0.8 is applied to EPL only. Example: font 3 with multiplier 2 at
                    // 203 dpi: 40 dots give 40 / 203 * 72 * 0.8 = 11.35 pt.
                    item.FontSize = Fmt.Clamp(cellHeight / dpi * 72 * 0.8, 1, 300);
                    double w, h;
                    TextMetrics.Measure(item.Text, item.FontSize, false, out w, out h);
                    item.Width = w;
                    item.Height = h;
                    item.X = x / dpi * 25.4;
                    item.Y = y / dpi * 25.4;
                    // Any nonzero rotation is reported once, and the item itself stays at 0.
                    if (Fmt.Number(Part(p, 2), 0) != 0) rotated = true; // EPL-Drehung 1–3
                    item.Rotation = 0;
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (type == 'B' && p.Length >= 7)
                {
                    var item = new LabelItem();
                    var sub = Part(p, 3).ToUpperInvariant();
                    // A type starting with E3 becomes EAN13, 3 or 3C becomes Code39, and
                    // everything else becomes Code128.
                    item.Kind = sub.StartsWith("E3", StringComparison.Ordinal) ? "EAN13" : (sub == "3" || sub == "3C" ? "Code39" : "Code128");
                    // The replacement warning is skipped for 0, the Code 128 types 1 to 1E, and 9.
                    if (item.Kind == "Code128" && sub != "0" && !sub.StartsWith("1", StringComparison.Ordinal) && sub != "9") Fmt.CodeartErsetzt(warnings, sub);
                    item.Text = quoted.Length == 0 ? "000123" : quoted;
                    if (item.Kind == "EAN13") item.Kind = Ean(item, warnings);
                    if (item.Kind == "Code39" && !Fmt.Code39Moeglich(item.Text))
                    {
                        item.Kind = "Code128";
                        Fmt.Code39Ersetzt(warnings);
                    }
                    // The narrow bar is at least 1 dot and the height at least 8 dots. EPL
                    // barcodes never get human-readable text here.
                    var narrow = Math.Max(1, Fmt.Number(Part(p, 4), 2));
                    var height = Math.Max(8, Fmt.Number(Part(p, 6), 50));
                    item.Height = height / dpi * 25.4;
                    item.Width = BarWidthMm(item, narrow, dpi);
                    item.X = Fmt.Number(Part(p, 0), 0) / dpi * 25.4;
                    item.Y = Fmt.Number(Part(p, 1), 0) / dpi * 25.4;
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (type == 'X' && p.Length >= 5)
                {
                    var x0 = Fmt.Number(Part(p, 0), 0);
                    var y0 = Fmt.Number(Part(p, 1), 0);
                    var thickness = Math.Max(1, Fmt.Number(Part(p, 2), 1));
                    var x1 = Fmt.Number(Part(p, 3), 0);
                    var y1 = Fmt.Number(Part(p, 4), 0);
                    var item = new LabelItem();
                    item.Kind = "Rechteck";
                    item.Text = "";
                    // Taking the minimum and the absolute difference makes either corner order
                    // work. Example: 10,10,2,110,60 gives a box 100 by 50 dots.
                    item.X = Math.Min(x0, x1) / dpi * 25.4;
                    item.Y = Math.Min(y0, y1) / dpi * 25.4;
                    item.Width = Math.Max(thickness, Math.Abs(x1 - x0)) / dpi * 25.4;
                    item.Height = Math.Max(thickness, Math.Abs(y1 - y0)) / dpi * 25.4;
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (line.StartsWith("LO", StringComparison.Ordinal) || line.StartsWith("LE", StringComparison.Ordinal))
                {
                    // LO und LE zeichnen Linien
                    var p2 = line.Substring(2).Split(',');
                    var item = new LabelItem();
                    item.Kind = "Linie";
                    item.Text = "";
                    item.X = Fmt.Number(Part(p2, 0), 0) / dpi * 25.4;
                    item.Y = Fmt.Number(Part(p2, 1), 0) / dpi * 25.4;
                    item.Width = Math.Max(1, Fmt.Number(Part(p2, 2), 1)) / dpi * 25.4;
                    item.Height = Math.Max(1, Fmt.Number(Part(p2, 3), 1)) / dpi * 25.4;
                    Fmt.Place(item, doc); doc.Items.Add(item);
                }
                else if (type == 'N' || type == 'P' || type == 'q' || type == 'Q' || type == 'S' || type == 'D' ||
                         type == 'Z' || type == 'J' || type == 'O' || type == 'I' || type == 'R' || type == 'f' ||
                         type == 'U' || type == 'W' || type == 'V')
                {
                    // Steuerbefehle ohne Inhalt auf dem Etikett
                }
                else
                {
                    // Unknown lines are recorded by their first two characters, once each.
                    var cmd = line.Length > 2 ? line.Substring(0, 2) : line;
                    if (!skipped.Contains(cmd)) skipped.Add(cmd);
                }
            }

            if (capped) Fmt.Abgeschnitten(warnings, doc.Items.Count);
            if (rotated) Fmt.Gedreht(warnings);
            if (skipped.Count > 0) Fmt.Warn(warnings, Language.L("Diese EPL-Befehle wurden nicht ausgewertet und fehlen im Etikett: {0}.", string.Join(", ", skipped.Take(20).ToArray())));
            if (doc.Items.Count == 0) throw new Exception("In dieser EPL-Datei wurde kein druckbarer Inhalt gefunden.");
            Fmt.Overlaps(doc, warnings);
            Fmt.Order(warnings);
            return result;
        }

        private static double EplFont(int font)
        {
            return font <= 1 ? 12 : (font == 2 ? 16 : (font == 3 ? 20 : (font == 4 ? 24 : 48)));
        }
    }
}
