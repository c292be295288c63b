/*
 * Reads a BarTender .btw label. The file starts with a text header that carries the title and
 * the TemplateSize; a zlib stream follows and holds the objects as records. A record starts with
 * a class header, either a new class by name or a reference to an earlier one, and is confirmed by
 * the string "DataSource" at a fixed distance. From its anchor point, anchor mode and frame corner
 * (all in mil) the item's position and, where the anchor tells it, its size are worked out; a
 * text of unknown size is measured, a barcode of unknown size estimated. Lesen does the reading
 * without WPF; Parse then measures, frames, looks for overlaps and orders the warnings, as the
 * sibling readers end. Every fault reaches the caller as a plain Exception with a German message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveNex
{
    public static class Btw
    {
        public static readonly byte[] Magic = Fmt.Ascii("\r\nBar Tender Format File\r\n");

        static readonly byte[] NewClass = { 0xFF, 0xFF, 0x01, 0x00 };
        static readonly byte[] ClassReference = { 0xFF, 0xFF, 0xFF, 0xFF };
        static readonly byte[] StringMark = { 0xFF, 0xFE, 0xFF };

        /// <summary>
        /// Class and object ids are counted in order of appearance, one for a new class and one
        /// for each object; the first record found takes this id.
        /// </summary>
        const int FirstId = 13;

        /// <summary>The frame corner lies this many mil above and left of the object.</summary>
        const int FrameInset = 132;

        public static bool Looks(byte[] data)
        {
            return data != null && Fmt.Match(data, 0, Magic);
        }

        public static ImportResult Parse(byte[] data)
        {
            ImportResult result = Lesen(data);
            LabelDocument doc = result.Document;
            foreach (LabelItem item in doc.Items)
            {
                // Only a side that the anchor leaves open is measured.
                if (item.Kind != "Text" || (item.Width > 0 && item.Height > 0)) continue;
                double width, height;
                TextMetrics.Measure(item.Text, item.FontSize, item.Bold, 0, item.Font, out width, out height);
                if (item.Width <= 0) item.Width = width;
                if (item.Height <= 0) item.Height = height;
            }
            XmlLabels.Frame(doc, result.Warnings, "BarTender");
            Fmt.Overlaps(doc, result.Warnings);
            Fmt.Order(result.Warnings);
            return result;
        }

        /// <summary>
        /// Header, body and records into a document whose items carry the sizes the anchors tell;
        /// a text's open side stays 0 for Parse to measure.
        /// </summary>
        internal static ImportResult Lesen(byte[] data)
        {
            if (!Looks(data)) throw new Exception("Diese Datei ist keine BarTender-Datei.");
            var result = new ImportResult { SourceFormat = "BarTender" };
            List<string> warnings = result.Warnings;
            // A file written here has no preview to compare with, so this stands first.
            Fmt.Warn(warnings, Fmt.Critical, Language.L("Diese Datei enthält keine auswertbare Vorschau. Das Ergebnis lässt sich daher nicht mit der von BarTender selbst erzeugten Vorschau abgleichen; BarTender-Dateien können Objekte enthalten, die BarTender selbst nicht druckt. Bitte das Etikett vor dem Druck ansehen."));

            int start = Fmt.Find(data, new byte[] { 0x78, 0x9C }, Magic.Length);
            if (start < 0) throw new Exception("In dieser BarTender-Datei wurde kein lesbarer Inhalt gefunden.");
            var doc = new LabelDocument { Name = "BarTender-Etikett", Width = 0, Height = 0 };
            result.Document = doc;
            Kopf(Encoding.UTF8.GetString(data, 0, start), doc);

            byte[] body;
            // Mono reports a damaged deflate stream as an IOException instead of returning null.
            try { body = Fmt.Inflate(data, start, Fmt.MaxInflate); }
            catch (IOException) { body = null; }
            if (body == null) throw new Exception("Der Inhalt dieser BarTender-Datei ist beschädigt und lässt sich nicht entpacken.");

            foreach (BtwObject o in Objekte(body))
            {
                if (doc.Items.Count >= 499) { Fmt.Abgeschnitten(warnings, doc.Items.Count); break; }
                LabelItem item = Item(o);
                if (item == null) { Fmt.ObjektFehlt(warnings, o.ClassName.Length > 0 ? o.ClassName : o.Name); continue; }
                doc.Items.Add(item);
            }
            if (doc.Items.Count == 0)
                throw new Exception("In dieser BarTender-Datei wurde kein Inhalt gefunden, der sich uebernehmen laesst.");
            return result;
        }

        /// <summary>Title and TemplateSize ("W x H mm") from the text header; a missing or
        /// unreadable size stays 0 for XmlLabels.Frame to estimate.</summary>
        static void Kopf(string head, LabelDocument doc)
        {
            Match title = Regex.Match(head, "<Title>(.*?)</Title>", RegexOptions.Singleline);
            if (title.Success && title.Groups[1].Value.Trim().Length > 0) doc.Name = title.Groups[1].Value.Trim();
            Match size = Regex.Match(head, @"<TemplateSize>\s*([0-9.]+)\s*x\s*([0-9.]+)\s*mm\s*</TemplateSize>");
            double width, height;
            if (size.Success
                && double.TryParse(size.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && double.TryParse(size.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
            {
                doc.Width = width;
                doc.Height = height;
            }
        }

        /// <summary>
        /// Every record of the unpacked body in order. A record that breaks off is dropped and the
        /// search goes on behind its start, so one bad record does not cost the others.
        /// </summary>
        internal static List<BtwObject> Objekte(byte[] body)
        {
            var found = new List<BtwObject>();
            var classes = new Dictionary<int, string>();
            int nextId = FirstId;
            for (int r = 0; r + 6 <= body.Length; r++)
            {
                int header;
                string className = null;
                int reference = 0;
                if (Fmt.Match(body, r, NewClass))
                {
                    int length = Fmt.U16(body, r + 4);
                    header = 6 + length;
                    if (r + header > body.Length) continue;
                    className = Encoding.ASCII.GetString(body, r + 6, length);
                }
                else if (Fmt.Match(body, r, ClassReference))
                {
                    header = 6;
                    reference = Fmt.U16(body, r + 4);
                    if (reference < 0x8000) continue;
                }
                else continue;
                // A seven-byte string length holds FF FF FF FF too: only "DataSource" in its place
                // makes a record.
                int p = r + header + 20;
                string source;
                if (!TryStr(body, ref p, out source) || source != "DataSource") continue;

                var o = new BtwObject { Start = r };
                if (className != null)
                {
                    classes[nextId++] = className;
                    o.ClassName = className;
                }
                else
                {
                    o.HasClassRef = true;
                    o.ClassRef = reference;
                    string known;
                    if (classes.TryGetValue(reference & 0x7FFF, out known)) o.ClassName = known;
                }
                nextId++;
                try
                {
                    o.X = Fmt.I32(body, r + header);
                    o.Y = Fmt.I32(body, r + header + 4);
                    p += 18;
                    if (p + 2 > body.Length) throw new Exception("Die Datei endet mitten in einem Datensatz.");
                    o.AnchorMode = body[p + 1];
                    p += 2 + 24;
                    o.Name = Str(body, ref p);
                    p += 8;
                    o.Content = Str(body, ref p);
                    p += 8;
                    if (Fmt.Match(body, p, StringMark))
                    {
                        Str(body, ref p);
                        o.BarcodeRecord = true;
                        p += 8;
                    }
                    o.FrameX = Fmt.I32(body, p);
                    o.FrameY = Fmt.I32(body, p + 4);
                    o.HasFrame = true;
                    p += 20;
                    Str(body, ref p);
                    o.End = Math.Min(body.Length, p + 64);
                }
                catch (Exception) { continue; }
                found.Add(o);
                r = o.End - 1;
            }
            return found;
        }

        static bool TryStr(byte[] d, ref int p, out string text)
        {
            try { text = Str(d, ref p); return true; }
            catch (Exception) { text = null; return false; }
        }

        /// <summary>
        /// FF FE FF, the length in characters (one byte below 255, FF and two bytes below 65535,
        /// FF FF FF and four bytes above), then UTF-16LE text; p moves behind it.
        /// </summary>
        static string Str(byte[] d, ref int p)
        {
            if (!Fmt.Match(d, p, StringMark) || p + 4 > d.Length) throw new Exception("In der Datei steht ein beschädigter Text.");
            int length = d[p + 3], at = p + 4;
            if (length == 0xFF)
            {
                length = Fmt.U16(d, p + 4);
                at = p + 6;
                if (length == 0xFFFF)
                {
                    length = Fmt.I32(d, p + 6);
                    at = p + 10;
                }
            }
            if (length < 0 || length > (d.Length - at) / 2) throw new Exception("Die Datei endet mitten in einem Text.");
            p = at + 2 * length;
            return Encoding.Unicode.GetString(d, at, 2 * length);
        }

        /// <summary>
        /// The item for one record, or null for a class this reader does not know. Column and row
        /// of the anchor mode tell which sides follow from the anchor point: none for 0, half the
        /// size for 1, the whole size for 2.
        /// </summary>
        internal static LabelItem Item(BtwObject o)
        {
            var item = new LabelItem();
            if (o.ClassName == "TextData") item.Kind = "Text";
            else if (o.ClassName == "BcC128Data") item.Kind = "Code128";
            else return null;
            item.Text = XmlLabels.Sane(o.Content);
            o.Kind = item.Kind;

            int left = o.FrameX + FrameInset, top = o.FrameY + FrameInset;
            int column = o.AnchorMode % 3, row = o.AnchorMode / 3;
            item.X = left * Fmt.MilToMm;
            item.Y = top * Fmt.MilToMm;
            item.Width = Side(column, (double)o.X - left) * Fmt.MilToMm;
            item.Height = Side(row, (double)o.Y - top) * Fmt.MilToMm;
            if (o.AnchorMode >= 3 && o.AnchorMode <= 5) item.Align = new[] { "Links", "Mitte", "Rechts" }[o.AnchorMode - 3];

            if (item.Kind == "Code128")
            {
                o.GuessedWidth = item.Width <= 0;
                o.GuessedHeight = item.Height <= 0;
                // Estimate: Code 128 takes 11 modules a character plus start, check digit and
                // stop (11 * (n + 3) + 13, as Zpl estimates it) and a quiet zone of ten modules on
                // each side, at a module of 10 mil; the bars at half an inch.
                if (o.GuessedWidth) item.Width = (11 * (item.Text.Length + 3) + 13 + 20) * 10 * Fmt.MilToMm;
                if (o.GuessedHeight) item.Height = 500 * Fmt.MilToMm;
            }
            return item;
        }

        static double Side(int part, double fromCorner)
        {
            return part == 1 ? 2 * fromCorner : (part == 2 ? fromCorner : 0);
        }
    }
}
