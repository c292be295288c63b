/*
 * Turns a CSV or .xlsx file into one string-to-string dictionary per data row, keyed by the
 * trimmed header names of the first row. Read chooses the path by file extension. CSV bytes first
 * go through Decode, which finds the encoding from a byte order mark, a NUL-byte pattern or a
 * strict UTF-8 try, and then through ReadCsv, which guesses the separator and splits quoted
 * fields. The Excel path unzips the workbook, reads shared strings, styles and the first sheet,
 * and renders numbers and dates through Numeric. Both paths end in Map, which checks the header
 * and throws an Exception with a user-facing message on any problem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RalveNex
{
    public static class DataImport
    {
        /// <summary>
        /// Any path not ending in ".xlsx" (ignoring case) is treated as delimited text, whatever
        /// its extension.
        /// </summary>
        public static List<Dictionary<string, string>> Read(string path)
        {
            return path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? ReadExcel(path)
                : ReadCsv(Decode(Lesen(path)));
        }

        // Die Datei darf in Excel oder anderswo geöffnet sein.
        internal static FileStream Oeffnen(String path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                                  FileShare.ReadWrite | FileShare.Delete);
        }

        internal static Byte[] Lesen(String path)
        {
            using (FileStream stream = Oeffnen(path))
            {
                // The whole file is buffered so that Decode can inspect the leading bytes and the
                // NUL pattern before any text is produced.
                MemoryStream buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        // Dateien kommen nicht immer in UTF-8, sondern z. B. in UTF-16 mit oder
        // ohne Kopfzeile - ohne diese Erkennung stünden NUL-Bytes zwischen den Zeichen.
        public static String Decode(Byte[] data)
        {
            // Null or empty input yields an empty string, which ReadCsv turns into a single blank
            // row and Map then rejects as having no header.
            if (data == null || data.Length == 0) return "";
            // Byte order marks are checked first: the UTF-8 one (EF BB BF), then UTF-16
            // little-endian (FF FE) and big-endian (FE FF), and each mark is skipped so it does
            // not end up in the first header name.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return new UTF8Encoding(false).GetString(data, 3, data.Length - 3);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            // Without a mark, mostly zero odd-position bytes mean UTF-16 little-endian ASCII-range
            // text, for example "AB" stored as 41 00 42 00; zero even-position bytes mean
            // big-endian.
            if (ZeroEvery(data, 1)) return Encoding.Unicode.GetString(data);
            if (ZeroEvery(data, 0)) return Encoding.BigEndianUnicode.GetString(data);
            // Strict UTF-8 decoding throws on invalid sequences, and such files are then read as
            // Windows-1252 instead.
            try { return new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(data); }
        }

        /// <summary>
        /// Samples every second byte from offset, at most 1024 of them, and reports true only with
        /// at least 8 samples of which 90 % or more are zero. A file needs at least 16 bytes for
        /// the offset-1 check to pass.
        /// </summary>
        private static Boolean ZeroEvery(Byte[] data, Int32 offset)
        {
            Int32 odd = 0, zero = 0;
            for (Int32 i = offset; i < data.Length && odd < 1024; i += 2)
            {
                odd++;
                if (data[i] == 0) zero++;
            }
            // Integer check for the 90 % share: with 20 samples, 18 zeros give 180 >= 180, which
            // is true, while 17 zeros give 170, which is false.
            return odd >= 8 && zero * 10 >= odd * 9;
        }

        /// <summary>
        /// Splits the text into rows and cells in one pass over the characters, in the usual CSV
        /// quoting style, then passes the rows to Map.
        /// </summary>
        public static List<Dictionary<String, string>> ReadCsv(String text)
        {
            String firstLine = text.Split('\n')[0];
            // The separator is guessed from the first physical line only. Semicolon wins ties, so
            // a header with no separator at all is read as semicolon-separated.
            Char sep = firstLine.Count(c => c == ';') >= firstLine.Count(c => c == ',') ? ';' : ',';
            // A tab anywhere in the first line overrides both counts.
            if (firstLine.Contains("\t")) sep = '\t';

            var rows = new List<List<String>>();
            var row = new List<String>();
            var cell = new StringBuilder();
            Boolean inq = false;
            // Closes the current cell and row. A row that is a single blank cell is dropped, so
            // empty lines vanish, but a line of bare separators is kept and left for Map to
            // handle.
            Action endRow = delegate
            {
                row.Add(cell.ToString());
                cell.Clear();
                if (row.Count > 1 || row[0].Trim().Length > 0) rows.Add(row);
                row = new List<String>();
            };
            // Zeile, in der der zuletzt begonnene Text in Anführungszeichen beginnt:
            // ein Anführungszeichen, das nie wieder schließt, frisst sonst den Rest der Datei.
            Int32 line = 1, quoteLine = 1;
            for (Int32 i = 0; i < text.Length; i++)
            {
                Char c = text[i];
                // A quote opens quoted text only while the cell holds nothing but whitespace, and
                // that whitespace is discarded. A quote in the middle of a value stays a literal
                // character.
                if (c == '"')
                {
                    if (inq)
                    {
                        // Inside quotes, a doubled quote becomes one literal quote. Any other
                        // quote closes the quoted part, and characters after it are still appended
                        // to the same cell.
                        if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                        else inq = false;
                    }
                    else if (cell.ToString().Trim().Length == 0) { cell.Clear(); inq = true; quoteLine = line; }
                    else cell.Append('"');
                }
                else if (c == sep && !inq) { row.Add(cell.ToString()); cell.Clear(); }
                else if ((c == '\r' || c == '\n') && !inq)
                {
                    // CRLF is consumed as one line break, and a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    endRow(); line++;
                }
                else { if (c == '\n') line++; cell.Append(c); }
            }
            // The reported line is the one where the unclosed quote started, counted in physical
            // lines including line breaks inside earlier quoted values.
            if (inq) throw new Exception(Language.L("In Zeile {0} der Liste beginnt ein Text in Anführungszeichen, der nirgends endet. Prüfe die Zeile in Excel oder im Editor.", quoteLine));
            // The last row is flushed here because the text need not end with a line break.
            endRow();
            return Map(rows);
        }

        /// <summary>
        /// Shared validation for both formats: it strips trailing blank rows, cleans the header,
        /// rejects bad or duplicate names, and builds one dictionary per remaining row.
        /// </summary>
        private static List<Dictionary<String, string>> Map(List<List<String>> rows)
        {
            while (rows.Count > 0 && rows[rows.Count - 1].All(x => String.IsNullOrWhiteSpace(x)))
                rows.RemoveAt(rows.Count - 1);
            if (rows.Count < 2) throw new Exception("Eine Kopfzeile und mindestens ein Datensatz sind erforderlich.");
            // Header names are trimmed, and a stray U+FEFF is removed in case a byte order mark
            // survived decoding.
            var headers = rows[0].Select(x => x.Trim().Trim('\uFEFF')).ToList();
            // Überzählige leere Spalten am Ende der Kopfzeile entfernen - nur wenn
            // keine Datenzeile in diesen Spalten einen Wert hat.
            while (headers.Count > 0 && headers[headers.Count - 1].Length == 0)
            {
                Int32 i = headers.Count - 1;
                // A trailing unnamed column is kept when any data row has a value in it, so that
                // the empty-name check below reports it instead of silently dropping data.
                if (rows.Skip(1).Any(r => i < r.Count && r[i].Trim().Length > 0)) break;
                headers.RemoveAt(i);
            }
            // The column is reported 1-based, so an empty third header yields "Spalte 3".
            Int32 leer = headers.FindIndex(h => h.Length == 0);
            if (leer >= 0)
                throw new Exception(Language.L("Spalte {0} der Kopfzeile hat keinen Namen. Jede Spalte mit Werten braucht in der ersten Zeile einen Namen.", leer + 1));
            // Gleiche Namen in der Kopfzeile würden sich gegenseitig überschreiben.
            var doppelt = headers.GroupBy(h => h, StringComparer.OrdinalIgnoreCase)
                                 .FirstOrDefault(g => g.Count() > 1);
            // Duplicates are found ignoring case, so "Name" and "name" collide here even though
            // the dictionaries below compare keys case-sensitively.
            if (doppelt != null)
                throw new Exception(Language.L("Die Spalte „{0}“ steht zweimal in der Kopfzeile. Jeder Spaltenname darf nur einmal vorkommen – auch nicht einmal groß und einmal klein geschrieben.", doppelt.Key));
            // Platzhalter-Namen: „Nummer" und „Datum" setzt das Programm selbst ein,
            // geschweifte Klammern im Namen verfälschen die Vorlagen, weil sie Platzhalter sind.
            String formelhalter = headers.FirstOrDefault(h => h.Contains("{") || h.Contains("}") || h == "Nummer" || h == "Datum");
            if (formelhalter != null)
                throw new Exception(Language.L("„{0}“ geht als Spaltenname nicht: Nummer und Datum setzt das Programm selbst ein, geschweifte Klammern sind Platzhalter. Benenne die Spalte in der Liste um, etwa in „{0} 1“.", formelhalter));
            var result = new List<Dictionary<String, string>>();
            // Row numbers start at 2 for the first data row, the header being row 1. Blank lines
            // removed earlier are not counted.
            Int32 excelRow = 1;
            foreach (var r in rows.Skip(1))
            {
                excelRow++;
                // Eine Zeile mit Werten über die Kopfzeile hinaus: typisch ein Trennzeichen
                // in einem Wert ohne Anführungszeichen - der Rest der Zeile läge sonst
                // in falschen Feldern.
                if (r.Skip(headers.Count).Any(x => x.Trim().Length > 0))
                    throw new Exception(Language.L("Zeile {0} der Liste hat mehr Werte als die Kopfzeile Spalten. Gib der Spalte in der ersten Zeile einen Namen oder entferne die überzähligen Werte.", excelRow));
                var item = new Dictionary<String, String>();
                // Rows shorter than the header are padded with empty strings, so every dictionary
                // has exactly the header's keys.
                for (Int32 i = 0; i < headers.Count; i++) item[headers[i]] = i < r.Count ? r[i] : "";
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Loads one XML part of the archive. A missing part, invalid XML and a broken deflate
        /// stream each become a distinct user message.
        /// </summary>
        private static XDocument Xml(ZipArchive zip, String name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) throw new Exception(Language.L("Excel-Datei unvollständig: {0}", name));
            // Keine DTDs und keine Auflösung externer Verweise.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // The entry is read through Fmt.Capped with a 64 MiB limit and a message before
            // parsing.
            try { using (var s = entry.Open()) using (var m = new MemoryStream(Fmt.Capped(s, Fmt.MaxInflate, "Die Excel-Datei ist nach dem Entpacken zu groß.")))
                    using (var xr = XmlReader.Create(m, settings)) return XDocument.Load(xr); }
            catch (XmlException) { throw new Exception(Language.L("Die Excel-Datei ist beschädigt: „{0}“ enthält kein gültiges XML.", name)); }
            catch (InvalidDataException) { throw new Exception(Language.L("Die Excel-Datei ist beschädigt und ließ sich nicht entpacken.")); }
        }

        private static List<Dictionary<String, string>> ReadExcel(String path)
        {
            ZipArchive zip;
            FileStream stream = Oeffnen(path);
            // leaveOpen is false, so disposing the archive also closes the file stream. Only when
            // construction fails must the stream be disposed here.
            try { zip = new ZipArchive(stream, ZipArchiveMode.Read, false); }
            catch (InvalidDataException) { stream.Dispose(); throw new Exception("Diese Datei ist keine lesbare Excel-Datei. Sie ist beschädigt oder unvollständig."); }
            using (zip)
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                var strings = new List<String>();
                // Each shared string is the concatenation of all its t elements, which joins text
                // split into separately formatted runs. A workbook without this part is allowed,
                // and it then has no "s" cells to resolve.
                if (zip.GetEntry("xl/sharedStrings.xml") != null)
                    strings = Xml(zip, "xl/sharedStrings.xml").Descendants(ns + "si")
                        .Select(x => String.Concat(x.Descendants(ns + "t").Select(t => t.Value))).ToList();
                // Only the first sheet listed in the workbook is read.
                var first = Xml(zip, "xl/workbook.xml").Descendants(ns + "sheet").FirstOrDefault();
                if (first == null) throw new Exception("Die Excel-Datei enthält kein Tabellenblatt.");
                String id = (String)first.Attribute(rel + "id");
                var relation = Xml(zip, "xl/_rels/workbook.xml.rels").Root.Elements()
                    .FirstOrDefault(x => (String)x.Attribute("Id") == id);
                if (relation == null) throw new Exception("Die Excel-Datei ist beschädigt: der Verweis auf das Tabellenblatt fehlt.");
                String target = (String)relation.Attribute("Target");
                if (String.IsNullOrEmpty(target)) throw new Exception("Die Excel-Datei ist beschädigt: der Verweis auf das Tabellenblatt ist leer.");
                // A target starting with "/" is taken as rooted at the archive top; otherwise it
                // is relative to the xl folder, so "worksheets/sheet1.xml" becomes
                // "xl/worksheets/sheet1.xml".
                target = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;

                // Werte in der Zelldatei sind roh, ein Datum etwa als Seriennummer.
                // Die Zellformate entscheiden, wie die Zahl erscheint.
                var numberFormats = new Dictionary<int, String>();
                // Index i holds the number format id of cell style i, which is how a cell's s
                // attribute is resolved to a format.
                var cellFormats = new List<int>();
                if (zip.GetEntry("xl/styles.xml") != null)
                {
                    XDocument styles = Xml(zip, "xl/styles.xml");
                    foreach (XElement numFmt in styles.Descendants(ns + "numFmt"))
                    {
                        // Entries without a numFmtId are skipped rather than stored under a
                        // guessed key.
                        Int32 numFmtId = (Int32?)numFmt.Attribute("numFmtId") ?? -1;
                        if (numFmtId >= 0) numberFormats[numFmtId] = (String)numFmt.Attribute("formatCode");
                    }
                    XElement xfs = styles.Root.Element(ns + "cellXfs");
                    if (xfs != null) cellFormats = xfs.Elements().Select(
                        x => (Int32?)x.Attribute("numFmtId") ?? 0).ToList();
                }

                var rows = new List<List<String>>();
                // Each row starts from column 0, and cells are placed by their reference, so
                // skipped cells become empty strings.
                foreach (XElement r in Xml(zip, target).Descendants(ns + "row"))
                {
                    var row = new List<String>();
                    Int32 col = 0; Boolean any = false;
                    foreach (XElement c in r.Elements(ns + "c"))
                    {
                        any = true;
                        String refAttr = (String)c.Attribute("r");
                        // Column letters are read as base 26 with A = 1, using the letters before
                        // the row digits: "AB12" gives 1 * 26 + 2 = 28. Without a reference, the
                        // cell takes the column after the previous one.
                        Int32 idx = 0;
                        if (!String.IsNullOrEmpty(refAttr))
                            foreach (char ch in refAttr) { if (!Char.IsLetter(ch)) break; idx = idx * 26 + (Char.ToUpperInvariant(ch) - 64); }
                        col = idx > 0 ? idx : col + 1;
                        // Rejecting oversized columns here stops a malformed reference from
                        // padding the row to a huge length.
                        if (col > 16384) throw new Exception("Die Excel-Datei enthält eine ungültige Spaltenangabe.");
                        while (row.Count < col) row.Add("");
                        String t = (String)c.Attribute("t");
                        String v = (String)c.Element(ns + "v") ?? "";
                        if (t == "s")
                        {
                            // The shared-string index must parse and fall inside the loaded list.
                            // Otherwise the file is reported as damaged.
                            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out Int32 si) || si < 0 || si >= strings.Count)
                                throw new Exception("Die Excel-Datei ist beschädigt: eine Zelle verweist auf einen Text, den es in der Datei nicht gibt.");
                            v = strings[si];
                        }
                        else if (t == "inlineStr")
                        {
                            v = String.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                        }
                        else if (t == "b") v = (v == "1") ? "WAHR" : "FALSCH";
                        else if (t != "str" && v.Length > 0)
                        {
                            // A cell without a style uses style 0. An unknown style index falls
                            // back to format id 0, which has no built-in format and ends in the
                            // raw-number path.
                            Int32 style = (Int32?)c.Attribute("s") ?? 0;
                            Int32 fmtId = (style >= 0 && style < cellFormats.Count) ? cellFormats[style] : 0;
                            String format; if (!numberFormats.TryGetValue(fmtId, out format)) format = null;
                            v = Numeric(v, format, fmtId);
                        }
                        row[col - 1] = v;
                    }
                    // Rows with no cell elements are skipped entirely.
                    if (any) rows.Add(row);
                }
                return Map(rows);
            }
        }

        // Ganze Zahl in einem reinen 0er-Zahlformat: mit führenden Nullen auf die
        // Formatbreite. Ein Datumsformat (aus dem Formatcode oder der eingebauten
        // Kennziffer) ergibt ein Datum oder eine Uhrzeit; sonst wird das Zahlformat
        // nachgerechnet, und wo das nicht geht, bleibt die Rohzahl.
        private static String Numeric(String raw, String format, Int32 formatId)
        {
            Double value;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || Double.IsNaN(value) || Double.IsInfinity(value)) return raw;
            // An all-zero format pads the rounded integer to the format width: 1234 with "00000"
            // gives "01234".
            if (!String.IsNullOrEmpty(format) && Regex.IsMatch(format, "^0+$"))
                return ((Int64)Math.Round(value)).ToString(new String('0', format.Length), CultureInfo.InvariantCulture);
            // Only positive serial numbers below 2958466 are tried as dates.
            if (IsDate(format, formatId) && value > 0 && value < 2958466)
            {
                try
                {
                    DateTime d = DateTime.FromOADate(value);
                    // Bruchteil unter einem Tag ist eine Uhrzeit; als Datum gelesen
                    // läge die Liste bis zu einem ganzen Tag daneben.
                    return d.ToString(value < 1 ? "HH:mm" : "dd.MM.yyyy", CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { /* Rohzahl unten */ }
            }
            // A format found in the file takes precedence. Otherwise the built-in code for the id
            // is used, and null from either path leads to the raw number.
            String formatted = ZahlNachFormat(value, String.IsNullOrEmpty(format) ? EingebautesZahlformat(formatId) : format);
            if (formatted != null) return formatted;
            // Rounding to ten decimals hides binary noise: "0.30000000000000004" becomes "0.3",
            // written with the current culture's decimal separator.
            return Math.Round(value, 10).ToString("0.##########", CultureInfo.CurrentCulture);
        }

        // Eingebaute Excel-Zahlformate, die in der Formatliste der Datei nicht stehen.
        private static String EingebautesZahlformat(Int32 formatId)
        {
            // Only used when the file defines no format for the id. Ids not listed return null,
            // and Numeric then shows the raw number.
            switch (formatId)
            {
                case 1: return "0"; case 2: return "0.00";
                case 3: return "#,##0"; case 4: return "#,##0.00";
                case 9: return "0%"; case 10: return "0.00%"; case 11: return "0.00E+00";
                // Negativzahlen in Klammern.
                case 37: case 38: return "#,##0 ;(#,##0)";
                case 39: case 40: return "#,##0.00;(#,##0.00)";
                default: return null;
            }
        }

        // Einfache Zahlformate von Hand nachrechnen: 0 und # als Stellen, Gruppenzeichen,
        // ein Dezimalzeichen, Text in Anführungszeichen stehen lassen.
        // Brüche und Textformate geben null zurück: dann bleibt die Rohzahl.
        internal static String ZahlNachFormat(Double value, String format)
        {
            // Returns the value rendered as a .NET custom numeric format string, or null whenever
            // the Excel code cannot be mapped.
            if (String.IsNullOrWhiteSpace(format)) return null;
            // Der allgemeine Formatcode trägt nichts bei.
            if (format.IndexOf("General", StringComparison.OrdinalIgnoreCase) >= 0
                || format.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            // Währungs- und Ländercodes wie „[$EUR]" oder „[$-de-DE]": das Währungszeichen
            // bleibt als wörtlicher Text, der Ländercode fällt weg.
            String ohneCodes = Regex.Replace(format, @"\[\$([^\]\-]*)(-[^\]]*)?\]", m => m.Groups[1].Value.Length == 0 ? "" : "\"" + m.Groups[1].Value.Replace("\"", "") + "\"");
            // Übrige eckige Gruppen (Farben, Bedingungen) entfernen.
            ohneCodes = Regex.Replace(ohneCodes, @"\[[^\]]*\]", "");

            // Copies the code into a .NET format. Quoted text and backslash escapes pass through
            // unchanged, while "_" and "*" are dropped together with the character after them.
            var erg = new StringBuilder();
            Boolean drinnen = false;
            for (Int32 i = 0; i < ohneCodes.Length; i++)
            {
                Char c = ohneCodes[i];
                if (c == '"') { drinnen = !drinnen; erg.Append(c); }
                else if (drinnen) erg.Append(c);
                else if (c == '\\' && i + 1 < ohneCodes.Length) { erg.Append(c).Append(ohneCodes[i + 1]); i++; }
                else if (c == '_' || c == '*') { i++; }
                else
                {
                    // Brüche und Textplatzhalter kann .NET nicht nachbilden.
                    if (c == '/' || c == '@') return null;
                    // Excel's "?" digit placeholder is treated like "#".
                    erg.Append(c == '?' ? '#' : c);
                }
            }
            // An unterminated quote makes the format unusable.
            if (drinnen) return null;
            String netto = erg.ToString();
            if (!Regex.IsMatch(netto, "[0#]")) return null;   // reiner Text, kein Zahlformat
            // Semicolon sections carry over, since .NET custom formats also split positive,
            // negative and zero parts by ";". An invalid result format returns null.
            try { return value.ToString(netto, CultureInfo.CurrentCulture).Trim(); }
            catch (FormatException) { return null; }
        }

        // Prüft im Formatcode auf Datumszeichen ausserhalb von Anfuehrungszeichen und eckigen Klammern.
        private static Boolean IsDate(String format, Int32 formatId)
        {
            // Without a format code, only the built-in ids in DateFormatIds count as dates.
            if (String.IsNullOrEmpty(format)) return Array.IndexOf(DateFormatIds, formatId) >= 0;
            // Bracketed groups, quoted literals and the general format word are removed first, so
            // a colour name, quoted text or the "d" of "Standard" cannot count as a date letter.
            String stripped = Regex.Replace(Regex.Replace(Regex.Replace(format, @"\[[^\]]*\]", ""), "\"[^\"]*\"", ""), "General|Standard", "", RegexOptions.IgnoreCase);
            return Regex.IsMatch(stripped, "[dmyhs]", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Built-in format ids that IsDate treats as dates when the file gives no format code for
        /// them.
        /// </summary>
        private static readonly Int32[] DateFormatIds = {
            14, 15, 16, 17, 18, 19, 20, 21, 22, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36,
            45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58
        };
    }
}
