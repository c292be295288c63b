/*
 * Opens a label from a path or from raw bytes and chooses the reader by content before extension:
 * binary label signature, image header, zip archive, then text that looks like printer code or
 * XML. Open reads the own format directly; for everything else it reads the bytes under the size
 * limit, hands them to Read, names and validates the document and orders the warnings. Read is
 * also the entry for bytes without a file. Content that fits no reader ends in an exception with a
 * hint instead of an empty label.
 */
using System;
using System.IO;
using System.Text;

namespace RalveNex
{
    /// <summary>
    /// Eine Datei öffnen, ganz gleich aus welchem Programm.
    /// Erkennung nach Inhalt, nicht nur nach Endung.
    /// </summary>
    public static class Importer
    {
        /// <summary>
        /// Extensions CanOpen accepts as labels, which the folder search also uses; data tables are
        /// kept apart in KnownData.
        /// </summary>
        private static readonly string[] Known = new string[] {
            ".ralvenex", ".btw", ".lbx", ".nlbl", ".lbl", ".zpl", ".epl", ".prn", ".png", ".jpg", ".jpeg", ".bmp" };
        private static readonly string[] KnownData = new string[] {
            ".csv", ".tsv", ".txt", ".xlsx" };
        /// <summary>
        /// Each entry is a translated caption and a pattern joined by '|', the file-dialog filter
        /// format; OpenFilter joins the entries with '|' as well.
        /// </summary>
        private static string Filter(string beschriftung, string muster)
        {
            return Language.L(beschriftung) + "|" + muster;
        }
        public static string OpenFilter
        {
            get
            {
                return
                    Filter("Alle unterstuetzten Dateien", "*.ralvenex;*.btw;*.lbx;*.nlbl;*.lbl;*.zpl;*.epl;*.prn;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.csv;*.tsv;*.txt;*.xlsx") + "|" +
                    Filter("1.wien Etikett", "*.ralvenex") + "|" +
                    Filter("BarTender", "*.btw") + "|" +
                    Filter("Andere Etikettenprogramme", "*.lbx;*.nlbl;*.lbl") + "|" +
                    Filter("Druckercode ZPL/EPL", "*.zpl;*.epl;*.prn") + "|" +
                    Filter("PDF", "*.pdf") + "|" +
                    Filter("Bilder", "*.png;*.jpg;*.jpeg;*.bmp") + "|" +
                    Filter("Tabellen für den Seriendruck", "*.csv;*.tsv;*.txt;*.xlsx") + "|" +
                    Filter("Alle Dateien", "*.*");
            }
        }

        /// <summary>True, wenn diese Datei als Etikett überhaupt in Betracht kommt.</summary>
        public static bool CanOpen(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Only the extension is checked; whether the content is readable is decided in Detect.
            return Array.IndexOf(Known, ext) >= 0;
        }
        /// <summary>Eine Datei, die nur als Seriendruck-Bezug in Frage kommt,
        /// ersetzt nie das geoeffnete Etikett und wird nicht zur Vorlage.</summary>
        public static bool CanOpenData(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return Array.IndexOf(KnownData, ext) >= 0;
        }
        public static ImportResult Open(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new Exception("Es wurde keine Datei angegeben.");
            if (!File.Exists(path)) throw new Exception("Die Datei wurde nicht gefunden.");
            string ext = Path.GetExtension(path).ToLowerInvariant();

            // The own format skips detection: its UTF-8 text is decoded straight into a document
            // and the result keeps an empty warning list.
            if (ext == ".ralvenex")
            {
                return new ImportResult
                {
                    Document = Store.Decode(File.ReadAllText(path, Encoding.UTF8)),
                    SourceFormat = "1.wien Etikett"
                };
            }

            byte[] data = Fmt.ReadFile(path);
            string name = Path.GetFileNameWithoutExtension(path);
            ImportResult r = Read(data, ext, name);
            if (r == null || r.Document == null) throw new Exception("Die Datei konnte nicht als Etikett gelesen werden.");
            r.Document.Name = name;
            Store.Validate(r.Document);
            // Read has already ordered the warnings, so this call finds only unranked entries and
            // leaves their order as it is.
            Fmt.Order(r.Warnings);
            return r;
        }

        /// <summary>
        /// Inhalt lesen, ganz gleich wo er herkommt. Der Aufrufer liefert die Daten: aus der
        /// Datei (Open) oder aus der Zwischenablage, wo keine Datei hängt und die Endung leer ist.
        /// </summary>
        public static ImportResult Read(byte[] data, string extension, string name)
        {
            ImportResult result = Detect(data, extension, name);
            // Wichtigste zuerst.
            if (result != null) Fmt.Order(result.Warnings);
            return result;
        }

        private static ImportResult Detect(byte[] data, string extension, string name)
        {
            // Eine leere Datei ist nie ein Etikett.
            if (data == null || data.Length == 0) throw new Exception("Die Datei ist leer.");

            // Vor der Endung prüfen: BTW darf man auch ohne richtigen Namen öffnen.
            if (Btw.Looks(data)) return Btw.Parse(data);
            // An image header at offset 0 and then a zip signature are tested before any text
            // check.
            if (Fmt.ImageKind(data, 0) != null) return Images.Parse(data, name);
            if (XmlLabels.IsZip(data)) return XmlLabels.Parse(data, extension);

            // PDF is recognised by its leading bytes and refused with a pointer to the separate
            // PDF area, although the open filter lists it.
            if (Fmt.Match(data, 0, Fmt.Ascii("%PDF")))
                throw new Exception("PDF-Dateien werden im Bereich „PDF drucken“ geoeffnet, nicht als bearbeitbare Vorlage.");

            // The text view covers at most the first 4 MiB, so markers beyond that point are not
            // seen.
            string asText = Ascii(data);
            if (Zpl.LooksZpl(asText) || Zpl.LooksEpl(asText)) return Zpl.Parse(asText);
            // Leading '<' after whitespace, or the marker word anywhere, is treated as XML and
            // passed on with the extension.
            if (asText.TrimStart().StartsWith("<", StringComparison.Ordinal) ||
                asText.IndexOf("DieCutLabel", StringComparison.OrdinalIgnoreCase) >= 0)
                return XmlLabels.Parse(data, extension);

            // Ehrliche Ablehnung statt einer Datei, die nichts darstellt.
            string what = Describe(extension);
            throw new Exception(Language.L("Der Inhalt dieser Datei ({0}) wird nicht unterstuetzt. Bitte das Etikett im Ursprungsprogramm als Bild oder als ZPL-Datei ausgeben und dann hier oeffnen.", what));
        }

        private static string Ascii(byte[] data)
        {
            // Each byte becomes the char with the same code, so bytes above 127 map to Latin-1
            // characters and zero bytes become spaces.
            int n = Math.Min(data.Length, 4 * 1024 * 1024);
            var sb = new StringBuilder(n);
            for (int i = 0; i < n; i++)
            {
                byte b = data[i];
                sb.Append(b == 0 ? ' ' : (char)b);
            }
            return sb.ToString();
        }

        private static string Describe(string extension)
        {
            // Gives a few extensions a program description for the rejection message; any other
            // shows the extension itself, or the text for none.
            switch (extension)
            {
                case ".nlbl": return "NiceLabel";
                case ".lbl": return "DYMO oder NiceLabel";
                case ".lbx": return "Brother P-touch";
                case ".prn": return "Druckerdatei";
            }
            return string.IsNullOrEmpty(extension) ? "ohne Endung" : extension;
        }
    }
}
