/*
 * Reads a label file from raw bytes and turns it into a LabelDocument with a list of warnings.
 * Parse chooses the route from the content: a ZIP package goes through ParseZip and ReadZip, which
 * pick the XML entry, and plain text goes straight to the Brother or DYMO reader. Both readers
 * measure positions in millimetres after converting points or twips, map each object to a
 * LabelItem kind, and pass it to Finish. Frame then works out or checks the label size and places
 * the items. Every failure reaches the caller as a plain Exception whose message is already
 * written for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RalveNex
{
    /// <summary>
    /// Imports Brother P-touch (.lbx) and DYMO (.lbl) labels into this program's own document model.
    /// </summary>
    /// <remarks>
    /// The document is converted structurally: the design survives and can still be changed
    /// here afterwards.  Where a property cannot be reproduced, a warning says so.
    ///
    /// A P-touch .lbx is a ZIP archive whose label.xml describes the artwork.
    /// A DYMO .lbl is plain XML.
    /// </remarks>
    public static class XmlLabels
    {
        /// <summary>
        /// Ceiling, 32 MiB, on the decompressed size of the label description that Read takes from
        /// a package.
        /// </summary>
        const long MaxEntry = 32L * 1024 * 1024;
        /// <summary>
        /// One user-facing message shared by every ZIP failure, so that damaged and unreadable
        /// packages look the same to the user.
        /// </summary>
        const string Broken  = "Diese Datei ist kein lesbares ZIP-Paket. Sie ist beschaedigt oder unvollstaendig. Bitte das Etikett im Ursprungsprogramm noch einmal speichern.";

        /// <summary>The ZIP signature that marks an .lbx package.</summary>
        public static bool IsZip(byte[] data)
        {
            // Any input that starts with these four bytes takes the package route, whatever its
            // extension.
            return Fmt.Match(data, 0, new byte[] { 0x50, 0x4B, 3, 4 });
        }

        /// <summary>
        /// Dispatches on content, not on the extension, so the order of the checks below decides
        /// which reader wins.
        /// </summary>
        public static ImportResult Parse(byte[] data, string extension)
        {
            if (IsZip(data)) return ParseZip(data, extension);

            // The text is decoded once here for the marker searches; the Brother and DYMO readers
            // parse this same string.
            string text = Text(data);

            // The DYMO marker is tested before the Brother namespace, so a text that contains both
            // is read as DYMO.
            if (text.IndexOf("DieCutLabel", StringComparison.OrdinalIgnoreCase) >= 0)
                return Dymo(text);

            if (text.IndexOf("schemas.brother.info", StringComparison.OrdinalIgnoreCase) >= 0)
                return Brother(Load(text));

            // A NiceLabel file is recognised only when both markers are present, and it gets its
            // own refusal message.
            if (text.IndexOf("<Label", StringComparison.OrdinalIgnoreCase) >= 0
                && text.IndexOf("nicelabel", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new Exception("Diese NiceLabel-Datei liegt in einer Fassung vor, die dieses Programm nicht lesen kann. Bitte das Etikett in NiceLabel oeffnen und als Bild oder PDF ausgeben.");

            // Leading whitespace is ignored, so any other text that begins with a tag is reported
            // as an unknown XML format rather than as non-XML.
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                throw new Exception("Diese XML-Etikettendatei stammt aus einem Programm, das dieses Programm nicht kennt. Unterstuetzt werden Brother P-touch (.lbx) und DYMO (.lbl).");

            throw new Exception("Diese Datei ist weder ein ZIP-Paket noch XML und kann nicht als Etikett gelesen werden.");
        }

        /// <summary>
        /// Sniffs the text encoding: UTF-16 with a byte order mark, otherwise UTF-8
        /// (with or without a byte order mark).
        /// </summary>
        static string Text(byte[] data)
        {
            // Skips a UTF-8 byte order mark so that it does not reach the XML parser as a
            // character.
            int start = 0;
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                start = 3;

            // A UTF-16 little-endian mark is checked independently of the UTF-8 one, and decoding
            // starts after its two bytes.
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);

            // At most 8 MiB of bytes after the mark are decoded, so longer UTF-8 input is cut off
            // at that point.
            return Encoding.UTF8.GetString(data, start, Math.Min(data.Length - start, 8 * 1024 * 1024));
        }

        /// <summary>Loads a document with DTD processing off and external resources closed.</summary>
        static XDocument Load(string text)
        {
            var settings = new XmlReaderSettings();
            // A document that contains a DOCTYPE makes the reader throw, and that lands in the
            // catch below.
            settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            // With no resolver, no external entity or schema can be fetched while loading.
            settings.XmlResolver = null;
            settings.IgnoreWhitespace = false;

            // Every parse failure, including a prohibited DTD, is replaced by one message, and the
            // parser's detail is dropped.
            try
            {
                using (var reader = XmlReader.Create(new StringReader(text), settings))
                    return XDocument.Load(reader);
            }
            catch (Exception)
            {
                throw new Exception("Die Datei enthaelt kein gueltiges XML und kann nicht gelesen werden.");
            }
        }

        static ImportResult ParseZip(byte[] data, string extension)
        {
            try { return ReadZip(data, extension); }
            catch (Exception ex)
            {
                // Exceptions of exactly the base type already carry a message for the user,
                // because they come from ReadZip, Read or the readers, so they pass through
                // unchanged. Derived types that are listed become the Broken message, and anything
                // else propagates as it is.
                if (ex.GetType() == typeof(Exception)) throw;
                // No raw DeflateStream or I/O text reaches the UI: corrupt and encrypted
                // packages share this message.
                if (ex is InvalidDataException || ex is IOException || ex is NotSupportedException
                    || ex is ArgumentException || ex is FormatException || ex is OverflowException)
                    throw new Exception(Broken);
                throw;
            }
        }

        static ImportResult ReadZip(byte[] data, string extension)
        {
            // A read-only stream over the caller's array; the ZipArchive constructor reads the
            // central directory, which is why it has its own handlers.
            using (var stream = new MemoryStream(data, false))
            {
                ZipArchive zip;
                try { zip = new ZipArchive(stream, ZipArchiveMode.Read); }
                catch (InvalidDataException) { throw new Exception(Broken); }
                catch (NotSupportedException) { throw new Exception(Broken); }
                catch (IOException) { throw new Exception(Broken); }

                // The archive stays open until Brother returns, because Image opens referenced
                // entries from it; it is disposed only after the result is built.
                using (zip)
                {
                    List<ZipArchiveEntry> entries = new List<ZipArchiveEntry>();
                    // Copying the entries forces the whole central directory to be enumerated
                    // here, so damage shows up inside these handlers and not later in the loops.
                    try { foreach (var entry in zip.Entries) entries.Add(entry); }
                    catch (InvalidDataException) { throw new Exception(Broken); }
                    catch (IOException) { throw new Exception(Broken); }

                    // The first entry in archive order whose name ends in label.xml wins; a suffix
                    // match also accepts a name such as mylabel.xml in any folder.
                    ZipArchiveEntry label = null;
                    foreach (var entry in entries)
                        if (entry.FullName.EndsWith("label.xml", StringComparison.OrdinalIgnoreCase)) { label = entry; break; }

                    // Falls back to the first entry of any .xml kind when no label.xml exists.
                    if (label == null)
                        foreach (var entry in entries)
                            if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) { label = entry; break; }

                    if (label == null)
                        throw new Exception("Dieses ZIP-Paket enthaelt keine Etikettenbeschreibung (label.xml).");

                    // The entry text goes through the same encoding sniff as plain files, so the
                    // marker checks below behave as they do in Parse.
                    string xmlText = Read(label);

                    if (xmlText.IndexOf("schemas.brother.info", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Brother(Load(xmlText), zip);

                    // A package can also carry a DYMO description.
                    if (xmlText.IndexOf("DieCutLabel", StringComparison.OrdinalIgnoreCase) >= 0)
                        return Dymo(xmlText);

                    throw new Exception("Dieses ZIP-Paket enthaelt ein Etikettenformat, das dieses Programm nicht kennt. Unterstuetzt wird Brother P-touch (.lbx).");
                }
            }
        }

        /// <summary>
        /// Reads a ZIP entry with a hard ceiling and the shared BOM/UTF-16 sniff.
        /// </summary>
        static string Read(ZipArchiveEntry entry)
        {
            try
            {
                using (Stream stream = entry.Open())
                    return Text(Fmt.Capped(stream, MaxEntry, "Die Etikettenbeschreibung in dieser Datei ist unzulaessig gross."));
            }
            catch (InvalidDataException) { throw new Exception(Broken); }
            catch (IOException) { throw new Exception(Broken); }
        }

        // ------------------------------------------------------------------ Brother

        static ImportResult Brother(XDocument xml)
        {
            return Brother(xml, null);
        }

        /// <summary>
        /// The zip argument is null for plain XML, and then Image can only use inline image data.
        /// </summary>
        static ImportResult Brother(XDocument xml, ZipArchive zip)
        {
            var result = new ImportResult();
            result.SourceFormat = "Brother P-touch";
            List<string> warnings = result.Warnings;

            var doc = new LabelDocument();
            doc.Name  = "P-touch-Etikett";
            // Zero marks the size as unknown, and Frame replaces any value outside its accepted
            // range with an estimate.
            doc.Width = 0;
            doc.Height = 0;
            result.Document = doc;

            XElement paper = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "paper");
            XElement background = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "backGround");
            // Object coordinates are shifted by the print-area origin, so that positions count
            // from the printable area and not from the edge of the tape.
            double originX = (background == null) ? 0 : Points(Attribute(background, "x"));
            double originY = (background == null) ? 0 : Points(Attribute(background, "y"));

            if (paper != null)
            {
                double width  = Points(Attribute(paper, "width"));
                double height = Points(Attribute(paper, "height"));
                // With automatic length the stated height is replaced by one derived from the
                // print area along the tape (x and width in landscape, y and height in portrait),
                // and a warning reports the result to one decimal.
                bool autoLength = "true".Equals(Attribute(paper, "autoLength"), StringComparison.OrdinalIgnoreCase);
                bool landscape = "landscape".Equals(Attribute(paper, "orientation"), StringComparison.OrdinalIgnoreCase);
                if (autoLength && background != null)
                {
                    height = Points(Attribute(background, landscape ? "x" : "y")) + Points(Attribute(background, landscape ? "width" : "height")) + Points("5.6pt");
                    Fmt.Warn(warnings, Fmt.Minor, Language.L("Diese Datei nutzt die automatische Länge. Die Etikettenlänge wurde aus dem Inhalt auf {0} mm berechnet.", height.ToString("0.#")));
                }

                // Landscape swaps the axes; for example, paper of 62 × 100 mm becomes a document
                // that is 100 mm wide and 62 mm high.
                if (landscape)
                {
                    doc.Width  = height;
                    doc.Height = width;
                }
                else
                {
                    doc.Width  = width;
                    doc.Height = height;
                }
            }

            // An object is any element with a direct objectStyle child, taken in document order,
            // which is also the order of the items.
            List<XElement> objects = xml.Descendants()
                .Where(e => e.Elements().Any(c => c.Name.LocalName == "objectStyle"))
                .ToList();

            foreach (XElement element in objects)
            {
                // The check comes before adding, so the document never holds more than 499 items;
                // the warning receives the count and the rest are dropped.
                if (doc.Items.Count >= 499) { Fmt.Abgeschnitten(warnings, doc.Items.Count); break; }

                XElement style = element.Elements().First(c => c.Name.LocalName == "objectStyle");
                // For example, objectStyle x of 144 with a background x of 72 gives 50.8 − 25.4 =
                // 25.4 mm.
                double x = Points(Attribute(style, "x")) - originX;
                double y = Points(Attribute(style, "y")) - originY;
                double w = Points(Attribute(style, "width"));
                double h = Points(Attribute(style, "height"));

                string kind = element.Name.LocalName.ToLowerInvariant();
                LabelItem item = new LabelItem();

                if (kind == "text")
                {
                    item.Kind = "Text";
                    XElement data = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "data");
                    item.Text = (data == null) ? " " : Sane(data.Value);

                    XElement fontExt   = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "fontExt");
                    XElement logFont   = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "logFont");
                    XElement textStyle = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "textStyle");

                    // Font sizes stay in points through PointValue and are not converted to
                    // millimetres: fontExt size first, then textStyle orgPoint, then 10, clamped
                    // to 1–300.
                    double size = (fontExt == null) ? 0 : PointValue(Attribute(fontExt, "size"));
                    if (size <= 0 && textStyle != null)
                        size = PointValue(Attribute(textStyle, "orgPoint"));
                    item.FontSize = Fmt.Clamp(size > 0 ? size : 10, 1, 300);

                    if (logFont != null)
                    {
                        string brotherFont = Attribute(logFont, "name");
                        item.Font = brotherFont;
                        // The original font name is stored even when Render.SchriftName returns
                        // null; the warning only reports the substitution.
                        if (!string.IsNullOrEmpty(brotherFont) && Render.SchriftName(brotherFont) == null)
                            Fmt.SchriftErsetzt(warnings, brotherFont);
                    }
                }
                else if (kind == "barcode")
                {
                    XElement barcodeStyle = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "barcodeStyle");
                    string protocol = (barcodeStyle == null) ? "" : Attribute(barcodeStyle, "protocol");
                    item.Kind = Barcode(protocol, warnings);
                    XElement data = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "data");
                    // A barcode without a data element gets the placeholder value, so the item is
                    // never empty.
                    item.Text = (data == null) ? "000123" : Sane(data.Value);
                    // The EAN check can turn the kind into Code128 and can also change the text.
                    if (item.Kind == "EAN13") item.Kind = Ean(item, warnings);
                }
                else if (kind == "image" || kind == "clipart")
                {
                    byte[] pixels = Image(element, zip);
                    // An image that cannot be read is dropped with a warning, and no item is
                    // created for it.
                    if (pixels == null) { Fmt.BildUnlesbar(warnings); continue; }
                    item.Kind = "Bild";
                    item.Text = "";
                    item.ImageData = Convert.ToBase64String(pixels);
                }
                else if (kind == "frame" || kind == "rect" || kind == "poly")
                {
                    // A box 0.6 mm thick or thinner in either direction becomes a line; any larger
                    // box becomes a rectangle.
                    item.Kind = (w <= 0.6 || h <= 0.6) ? "Linie" : "Rechteck";
                    item.Text = "";
                }
                else
                {
                    // Unknown object types are reported by their element name and skipped.
                    Fmt.ObjektFehlt(warnings, element.Name.LocalName);
                    continue;
                }

                item.X = x;
                item.Y = y;
                item.Width  = w;
                item.Height = h;
                // A text item without a usable box gets its size from measuring the text, so
                // Finish does not fall back to 5 mm.
                if (item.Kind == "Text" && (w <= 0 || h <= 0))
                {
                    double measuredWidth, measuredHeight;
                    TextMetrics.Measure(item.Text, item.FontSize, item.Bold, 0, item.Font, out measuredWidth, out measuredHeight);
                    item.Width  = measuredWidth;
                    item.Height = measuredHeight;
                }
                Finish(item, doc);
            }

            // Frame runs before the empty check; for an empty document it still sets a size, but
            // the exception below discards the result.
            Frame(doc, warnings, "Brother");

            if (doc.Items.Count == 0)
                throw new Exception("In dieser Brother-Datei wurde kein Inhalt gefunden, der sich uebernehmen laesst.");

            Fmt.Overlaps(doc, warnings);
            Fmt.Order(warnings);
            return result;
        }

        /// <summary>An attribute by its local name, or null.</summary>
        static string Attribute(XElement element, string name)
        {
            // Matches on the local name only, so any namespace prefix is ignored; the first match
            // wins.
            foreach (XAttribute attribute in element.Attributes())
                if (attribute.Name.LocalName == name) return attribute.Value;
            return null;
        }

        /// <summary>
        /// Reads a Brother label.xml.  Model holds the unit in points (1/72 inch):
        ///   backGround  x, y, width, height          - the print area
        ///   paper       width, height, autoLength    - the tape; autoLength=true means the
        ///                                              length is derived from the content
        ///   object/objectStyle  x, y, width, height  - each object on the label
        /// Convert points to millimetres without rounding.
        /// </summary>
        static double Points(string text)
        {
            // For example, "72" gives 72 / 72 × 25.4 = 25.4 mm; missing or empty text gives 0.
            return PointValue(text) / 72.0 * 25.4;
        }

        /// <summary>
        /// Converts a single XML point value without rounding.
        /// </summary>
        static double PointValue(string text)
        {
            // A missing or empty attribute counts as 0 and is never passed to Fmt.Number.
            if (string.IsNullOrEmpty(text)) return 0;
            return Fmt.Number(text, 0);
        }

        /// <summary>An image, inline or referenced inside the package.</summary>
        static byte[] Image(XElement element, ZipArchive zip)
        {
            // Inline data, in an imageData or Image element, is tried first; the package is
            // searched only if that fails.
            XElement imageData = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "imageData" || e.Name.LocalName == "Image");
            if (imageData != null)
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(Regex.Replace(imageData.Value, @"\s", ""));
                    // Whitespace is removed before decoding. The bytes are accepted only when they
                    // are longer than 16 bytes, below the 20 MiB ceiling, and recognised by
                    // Fmt.ImageKind.
                    if (bytes.Length > 16 && bytes.Length < Fmt.MaxImage && Fmt.ImageKind(bytes, 0) != null) return bytes;
                }
                catch (FormatException) { }
            }

            // Plain XML has no package, so a referenced image cannot be found.
            if (zip == null) return null;

            // Every descendant with a fileName attribute is a candidate, tried in document order
            // until one yields a usable image.
            foreach (XElement reference in element.Descendants())
            {
                string fileName = Attribute(reference, "fileName");
                if (String.IsNullOrEmpty(fileName)) continue;

                // Keeps only the last path segment; for example, "pics\logo.bmp" becomes
                // "logo.bmp".
                string wanted = fileName.Replace('\\', '/');
                int slash = wanted.LastIndexOf('/');
                if (slash >= 0) wanted = wanted.Substring(slash + 1);

                foreach (var entry in zip.Entries)
                {
                    // Entries are matched by suffix, and the first readable, recognised one is
                    // returned. Read errors are swallowed so that the next candidate can be tried.
                    if (!entry.FullName.EndsWith(wanted, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using (Stream stream = entry.Open())
                        {
                            // Same ceiling as an inline image: one oversized or decompression-bomb
                            // entry must not grow memory without limit.
                            byte[] bytes = Fmt.CappedOrNull(stream, Fmt.MaxImage);
                            if (bytes != null && bytes.Length > 16 && Fmt.ImageKind(bytes, 0) != null) return bytes;
                        }
                    }
                    catch (InvalidDataException) { }
                    catch (IOException) { }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the kind to use and may rewrite item.Text: empty text stores the placeholder,
        /// while the checks below still run on the trimmed original.
        /// </summary>
        static string Ean(LabelItem item, List<string> warnings)
        {
            string text = (item.Text == null) ? "" : item.Text.Trim();
            item.Text = text.Length == 0 ? "000123" : text;

            // Twelve digits get the computed check digit appended as a character, which makes
            // thirteen, and a warning records the original value and the digit.
            if (Regex.IsMatch(text, "^[0-9]{12}$"))
            {
                int check = Fmt.EanCheckDigit(text);
                item.Text = text + (char)('0' + check);
                Fmt.EanErgaenzt(warnings, text, check);
                return "EAN13";
            }
            // A value that is not twelve digits is kept as EAN-13 only if Fmt.EanValid accepts it;
            // otherwise it falls back to Code128 with a warning.
            if (Fmt.EanValid(text)) return "EAN13";

            Fmt.EanUngueltig(warnings, text);
            return "Code128";
        }
        /// <summary>
        /// Maps a symbology name by case-insensitive substring. For example, "GS1-128" gives
        /// Code128, "JAN13" gives EAN13, and "EAN8" matches nothing, so it becomes Code128 with a
        /// warning.
        /// </summary>
        static string Barcode(string protocol, List<string> warnings)
        {
            string name = (protocol ?? "").ToUpperInvariant();
            if (name.Contains("CODE128") || name.Contains("GS1")) return "Code128";
            if (name.Contains("EAN13") || name == "EAN" || name.Contains("JAN13")) return "EAN13";
            if (name.Contains("QR")) return "QR";
            Fmt.CodeartErsetzt(warnings, protocol ?? Language.L("unbekannt"));
            return "Code128";
        }

        // ------------------------------------------------------------------ DYMO

        static ImportResult Dymo(string text)
        {
            // Parsing happens here because both Parse and ReadZip hand over raw text.
            XDocument xml = Load(text);

            var result = new ImportResult();
            result.SourceFormat = "DYMO";
            List<string> warnings = result.Warnings;

            var doc = new LabelDocument();
            doc.Name  = "DYMO-Etikett";
            doc.Width = 0;
            doc.Height = 0;
            result.Document = doc;

            XElement paper = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "PaperName");
            if (paper != null)
            {
                string name = (paper.Value ?? "").Trim();
                // Only the leading digits of the paper name are compared; for example, "30252
                // Address" gives "30252".
                string digits = new string(name.TakeWhile(char.IsDigit).ToArray());
                double width = 0, height = 0;
                if (digits == "30252") { width = 28; height = 89; }
                else if (digits == "30256") { width = 59; height = 102; }
                else if (digits == "30330") { width = 19; height = 51; }
                else if (digits == "30334") { width = 32; height = 57; }
                else if (digits == "30336") { width = 25; height = 54; }
                else if (digits == "30323") { width = 54; height = 101; }

                XElement orientation = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "PaperOrientation");
                bool landscape = orientation != null && "Landscape".Equals((orientation.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

                // An unknown paper code leaves the width at 0, and Frame then estimates the size
                // from the objects.
                if (width > 0)
                {
                    if (landscape) { double t = width; width = height; height = t; }
                    doc.Width  = width;
                    doc.Height = height;
                }
                else if (name.Length > 0)
                    Fmt.Warn(warnings, Fmt.Minor, Language.L("Die Etikettensorte „{0}“ ist hier nicht hinterlegt. Die Größe wurde aus der Lage der Objekte geschätzt - bitte prüfen.", name));
            }

            // Each ObjectInfo without Bounds, or without a content element beside it, is skipped
            // silently.
            foreach (XElement info in xml.Descendants().Where(e => e.Name.LocalName == "ObjectInfo"))
            {
                if (doc.Items.Count >= 499) { Fmt.Abgeschnitten(warnings, doc.Items.Count); break; }

                XElement bounds = info.Descendants().FirstOrDefault(e => e.Name.LocalName == "Bounds");
                if (bounds == null) continue;

                // For example, X = "720" gives 720 / 1440 × 25.4 = 12.7 mm.
                double x = Twips(Attribute(bounds, "X"));
                double y = Twips(Attribute(bounds, "Y"));
                double w = Twips(Attribute(bounds, "Width"));
                double h = Twips(Attribute(bounds, "Height"));

                // The first child element that is not Bounds decides the object type.
                XElement kind = info.Elements().FirstOrDefault(e => e.Name.LocalName != "Bounds");
                if (kind == null) continue;

                string name = kind.Name.LocalName;
                LabelItem item = new LabelItem();

                if (name == "TextObject" || name == "AddressObject")
                {
                    item.Kind = "Text";
                    // All String runs are joined without separators, so separate runs become one
                    // continuous text.
                    IEnumerable<string> runs = kind.Descendants().Where(e => e.Name.LocalName == "String").Select(e => e.Value);
                    item.Text = Sane(string.Concat(runs));

                    XElement font = kind.Descendants().FirstOrDefault(e => e.Name.LocalName == "Font");
                    // DYMO font sizes are already in points; a missing size falls back to 10, and
                    // the result is clamped to 1–300.
                    double size = (font == null) ? 0 : Fmt.Number(Attribute(font, "Size"), 0);
                    item.FontSize = Fmt.Clamp(size > 0 ? size : 10, 1, 300);
                    if (font != null)
                    {
                        string bold = Attribute(font, "Bold");
                        // Bold counts only when the value is "True", ignoring case; any other
                        // value means not bold.
                        item.Bold = bold != null && bold.Equals("True", StringComparison.OrdinalIgnoreCase);
                        string dymoFont = Attribute(font, "Family");
                        item.Font = dymoFont;
                        if (!string.IsNullOrEmpty(dymoFont) && Render.SchriftName(dymoFont) == null)
                            Fmt.SchriftErsetzt(warnings, dymoFont);
                    }
                }
                else if (name == "BarcodeObject")
                {
                    // Type and Text are read only as direct children of the barcode element.
                    XElement type = kind.Elements().FirstOrDefault(e => e.Name.LocalName == "Type");
                    item.Kind = Barcode(type == null ? "" : type.Value, warnings);
                    XElement value = kind.Elements().FirstOrDefault(e => e.Name.LocalName == "Text");
                    item.Text = (value == null) ? "000123" : Sane(value.Value);
                    if (item.Kind == "EAN13") item.Kind = Ean(item, warnings);
                }
                else if (name == "ImageObject")
                {
                    XElement image = kind.Descendants().FirstOrDefault(e => e.Name.LocalName == "Image");
                    byte[] pixels = null;
                    if (image != null)
                    {
                        try { pixels = Convert.FromBase64String(Regex.Replace(image.Value, @"\s", "")); }
                        catch (FormatException) { pixels = null; }
                    }
                    // Rejects data that is missing, not Base64, shorter than 16 bytes, over 20
                    // MiB, or not recognised by Fmt.ImageKind; the object is dropped with a
                    // warning.
                    if (pixels == null || pixels.Length < 16 || pixels.Length > Fmt.MaxImage || Fmt.ImageKind(pixels, 0) == null) { Fmt.BildUnlesbar(warnings); continue; }
                    item.Kind = "Bild";
                    item.Text = "";
                    item.ImageData = Convert.ToBase64String(pixels);
                }
                else if (name == "ShapeObject")
                {
                    XElement shape = kind.Elements().FirstOrDefault(e => e.Name.LocalName == "ShapeType");
                    string shapeName = (shape == null) ? "" : shape.Value;
                    // Any shape name that contains "Line" becomes a line, and every other shape
                    // becomes a rectangle.
                    item.Kind = shapeName.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0 ? "Linie" : "Rechteck";
                    item.Text = "";
                }
                else
                {
                    Fmt.ObjektFehlt(warnings, name);
                    continue;
                }

                item.X = x;
                item.Y = y;
                item.Width  = w;
                item.Height = h;
                // Only DYMO text is fitted to its box; Brother text keeps its stated size.
                Fit(item);
                Finish(item, doc);
            }

            Frame(doc, warnings, "DYMO");

            if (doc.Items.Count == 0)
                throw new Exception("In dieser DYMO-Datei wurde kein Inhalt gefunden, der sich uebernehmen laesst.");

            Fmt.Overlaps(doc, warnings);
            Fmt.Order(warnings);
            return result;
        }

        /// <summary>DYMO measures in twips (1440 per inch).</summary>
        static double Twips(string text)
        {
            // For example, "1440" gives 25.4 mm; empty text gives 0.
            if (string.IsNullOrEmpty(text)) return 0;
            return Fmt.Number(text, 0) / 1440.0 * 25.4;
        }
        /// <summary>
        /// Normalises line breaks to \n and drops all other control characters, tabs included. For
        /// example, "A\r\nB\tC" becomes "A\nBC".
        /// </summary>
        internal static string Sane(string text)
        {
            if (text == null) return " ";
            string value = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var builder = new StringBuilder();
            foreach (char c in value)
                if (c == '\n' || !char.IsControl(c)) builder.Append(c);
            value = builder.ToString();
            // The text is capped at 2000 characters after cleaning, and an empty result becomes a
            // single space.
            if (value.Length > 2000) value = value.Substring(0, 2000);
            return value.Length == 0 ? " " : value;
        }
        /// <summary>
        /// Replaces a NaN or non-positive size with 5 mm and a NaN or negative position with 0
        /// before adding, so Frame only ever sees finite, non-negative boxes.
        /// </summary>
        static void Finish(LabelItem item, LabelDocument doc)
        {
            if (double.IsNaN(item.Width)  || item.Width  <= 0) item.Width  = Fmt.MinSide;
            if (double.IsNaN(item.Height) || item.Height <= 0) item.Height = Fmt.MinSide;
            if (double.IsNaN(item.X) || item.X < 0) item.X = 0;
            if (double.IsNaN(item.Y) || item.Y < 0) item.Y = 0;
            doc.Items.Add(item);
        }
        /// <summary>Fits the text of an imported item into its box.</summary>
        /// <remarks>
        /// Text is shrunk step by step until it fits the box it nominally has, and is left
        /// alone when that is already the case.
        /// </remarks>
        static void Fit(LabelItem item)
        {
            // Does nothing for non-text items or boxes without area; the font only ever shrinks.
            if (item == null || item.Kind != "Text") return;
            if (item.Height <= 0 || item.Width <= 0) return;

            double w, h;
            TextMetrics.Measure(item.Text, item.FontSize, item.Bold, item.Width, item.Font, out w, out h);
            int guard = 0;
            // Stops once the text height is within 0.4 mm of the box, the font reaches 3 pt, or
            // after 40 steps. Each step multiplies by 0.97, so 10 pt becomes 9.7, then 9.409, and
            // so on.
            while (h > item.Height + 0.4 && item.FontSize > 3 && guard < 40)
            {
                item.FontSize = Fmt.Clamp(item.FontSize * 0.97, 3, 300);
                TextMetrics.Measure(item.Text, item.FontSize, item.Bold, item.Width, item.Font, out w, out h);
                guard++;
            }
        }
        /// <summary>
        /// Sets the final label size and then places each item inside it.
        /// </summary>
        internal static void Frame(LabelDocument doc, List<string> warnings, string source)
        {
            double right = 0, bottom = 0;
            foreach (var item in doc.Items)
            {
                right  = Math.Max(right,  item.X + item.Width);
                bottom = Math.Max(bottom, item.Y + item.Height);
            }

            bool guessed = false;
            // A width outside 5–500 mm, or a height outside 5–1000 mm, is replaced by the objects'
            // extent plus 3 mm, clamped. For example, a rightmost edge at 47 mm gives 50 mm, and
            // one at 10 mm gives the minimum of 20.
            if (doc.Width  < 5 || doc.Width  > Fmt.MaxWidth) { doc.Width  = Fmt.Clamp(right  + 3, 20, Fmt.MaxWidth); guessed = true; }
            if (doc.Height < 5 || doc.Height > Fmt.MaxHeight) { doc.Height = Fmt.Clamp(bottom + 3, 20, Fmt.MaxHeight); guessed = true; }
            doc.Width = Math.Round(doc.Width, 2);
            doc.Height = Math.Round(doc.Height, 2);

            if (guessed)
                Fmt.Warn(warnings, Language.L("Die Etikettengröße steht nicht in der {0}-Datei. Sie wurde aus der Lage der Objekte auf {1} × {2} mm geschätzt. Bitte die Rollengröße prüfen.", source, doc.Width.ToString("0.#"), doc.Height.ToString("0.#")));

            // Placement runs only after the size is final, so every item is placed against the
            // rounded dimensions.
            foreach (var item in doc.Items) Fmt.Place(item, doc);
        }
    }
}
