/*
 * Turns label layouts into WPF elements at true size, where one millimetre is Mm
 * device-independent units, and checks those layouts before printing. Label builds a canvas and
 * calls Element for each printable item, which branches into text, picture, line, frame or
 * barcode. Barcodes go through Code, which caches bitmaps made by CodeOhneCache using ZXing or by
 * the in-house Code 39 routine; Punktgenau or Code39Element then size them so each module covers
 * whole printer dots at ZielDpi. All caches are static dictionaries that are cleared completely
 * once they grow past a limit, and the target resolution is a per-thread value set for a using
 * scope by Aufloesung. Druckwarnungen, Overlaps and Check/Befunde reuse the same building and
 * measuring steps to report problems as readable messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using ZXing.QrCode;
using ZXing.Rendering;

namespace RalveNex
{
    public static class Render
    {
        /// <summary>
        /// Device-independent units per millimetre (96 units per inch divided by 25.4 mm per inch),
        /// about 3.78; every item size in millimetres is multiplied by this before it is given to
        /// WPF.
        /// </summary>
        public const double Mm = 96.0 / 25.4;
        /// <summary>
        /// Bar pattern used only for the '*' start and stop characters that Code39Striche adds
        /// around the text; it is read bit by bit in the same way as the Code39Muster entries.
        /// </summary>
        private const int Code39Stern = 148;
        /// <summary>
        /// Decoded embedded pictures, keyed by their full base64 text, so the same logo on many
        /// labels is decoded only once.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> decoded = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Item kinds treated as barcodes; IsBarcode checks against this list, and FormatOf maps
        /// each entry to a ZXing format.
        /// </summary>
        public static readonly string[] BarcodeKinds = new[] { "Code128", "EAN13", "EAN8", "UPCA", "UPCE", "Code39", "Code93", "Codabar", "ITF14", "GS1_128", "DataMatrix", "PDF417", "Aztec", "QR" };
        /// <summary>
        /// Characters Code 39 can encode; each character's index selects its pattern in
        /// Code39Muster, so the two arrays must stay in the same order and have the same length.
        /// </summary>
        private static readonly string Code39Zeichen = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        private static readonly int[] Code39Muster = { 52, 289, 97, 352, 49, 304, 112, 37, 292, 100, 265, 73, 328, 25, 280, 88, 13, 268, 76, 28, 259, 67, 322, 19, 274, 82, 7, 262, 70, 22, 385, 193, 448, 145, 400, 208, 133, 388, 196, 168, 162, 138, 42 };
        /// <summary>
        /// Module counts keyed by kind, error correction level and text; used by Punktgenau from
        /// ModulzahlGemerkt, and the only cache here that is locked.
        /// </summary>
        private static readonly Dictionary<string, int> modulZwischenspeicher = new Dictionary<string, int>();

        // Im Designer muss bei Codes die Modulbreite stimmen – die kommt vom Zielgerät
        // (203 dpi bei den Druckern hier), damit, was man sieht, das ist, was rauskommt.
        [ThreadStatic]
        private static int zielDpi;

        /// <summary>
        /// Decodes a base64 picture into a frozen bitmap and serves repeats from the decoded cache.
        /// Once more than 32 pictures are held, the whole cache is emptied before the new one is
        /// added. Empty or null input throws a readable message instead of returning an empty
        /// image.
        /// </summary>
        public static BitmapSource Embedded(string base64)
        {
            if (String.IsNullOrEmpty(base64))
                throw new Exception("Zu diesem Bild sind keine Bilddaten gespeichert.");
            BitmapSource b;
            if (decoded.TryGetValue(base64, out b)) return b;
            b = Bitmap(Convert.FromBase64String(base64));
            if (decoded.Count > 32) decoded.Clear();
            decoded[base64] = b;
            return b;
        }

        /// <summary>
        /// OnLoad reads all bytes while the stream is open, so the bitmap stays usable after the
        /// using block disposes the MemoryStream, and Freeze lets other threads and cached elements
        /// share it.
        /// </summary>
        public static BitmapSource Bitmap(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }
        // Weder klein (unlesbar/unscannbar) noch riesig.
        private static int Side(double mm)   { return Math.Max(32, Math.Min(4000, (int)(mm / 25.4 * 300))); }

        /// <summary>
        /// Maps a kind name to a ZXing format. Every kind not listed here, including Code128,
        /// GS1_128 and unknown names, falls through to CODE_128, so callers turning GS1_128 into
        /// "Code128" get the same result either way.
        /// </summary>
        public static BarcodeFormat FormatOf(string kind)
        {
            switch (kind)
            {
                case "QR": return BarcodeFormat.QR_CODE;
                case "EAN13": return BarcodeFormat.EAN_13;
                case "EAN8": return BarcodeFormat.EAN_8;
                case "UPCA": return BarcodeFormat.UPC_A;
                case "UPCE": return BarcodeFormat.UPC_E;
                case "Code39": return BarcodeFormat.CODE_39;
                case "Code93": return BarcodeFormat.CODE_93;
                case "Codabar": return BarcodeFormat.CODABAR;
                case "ITF14": return BarcodeFormat.ITF;
                case "DataMatrix": return BarcodeFormat.DATA_MATRIX;
                case "PDF417": return BarcodeFormat.PDF_417;
                case "Aztec": return BarcodeFormat.AZTEC;
                default: return BarcodeFormat.CODE_128;
            }
        }

        public static bool IsBarcode(string kind) { return Array.IndexOf(BarcodeKinds, kind) >= 0; }

        /// <summary>
        /// Clears only the barcode bitmap cache; decoded pictures, module counts and resolved font
        /// names stay cached.
        /// </summary>
        public static void CacheLeeren() { codeSpeicher.Clear(); }

        private static readonly Dictionary<string, BitmapSource> codeSpeicher = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Returns the barcode bitmap for an item and text, from cache when possible. The key holds
        /// everything that changes the bitmap: kind, size rounded to two decimals, error correction
        /// level, bar ratio, the text and, for wide Code 39 only, the target dpi, since that bitmap
        /// is built in printer pixels. Check digits are validated only on a cache miss, and library
        /// exceptions are turned into readable messages by CodeFehler.
        /// </summary>
        public static BitmapSource Code(LabelItem i, string text)
        {
            string cacheKey = i.Kind + "|" + i.Width.ToString("0.##") + "|" + i.Height.ToString("0.##") + "|" + (i.Ecc ?? "") + "|" + i.Verhaeltnis
                + (BreitCode39(i) ? "@" + ZielDpi : "") + "|" + text;
            BitmapSource hit;
            if (codeSpeicher.TryGetValue(cacheKey, out hit)) return hit;

            PruefzifferPruefen(i.Kind, text);
            // Kann ein Barcode nicht erzeugt werden (z. B. falsche Prüfziffer), eine klare Meldung
            // statt einer kryptischen Exception-Seite.
            BitmapSource bmp;
            try
            {
                bmp = CodeOhneCache(i, text);
            }
            catch (ArgumentException ex) { throw CodeFehler(i.Kind, text, ex); }
            catch (InvalidOperationException ex) { throw CodeFehler(i.Kind, text, ex); }
            catch (System.FormatException ex) { throw CodeFehler(i.Kind, text, ex); }
            catch (WriterException ex) { throw CodeFehler(i.Kind, text, ex); }

            // Once more than 64 bitmaps are held, the whole cache is emptied rather than evicting
            // single entries.
            if (codeSpeicher.Count > 64) codeSpeicher.Clear();
            codeSpeicher[cacheKey] = bmp;
            return bmp;
        }

        /// <summary>
        /// Standard mod-10 check digit with weights 3 and 1 alternating from the rightmost digit,
        /// which always gets weight 3. Example: "12" gives 2×3 + 1×1 = 7, so the result is (10 − 7)
        /// % 10 = 3; a sum that is a multiple of ten gives 0. Callers must pass digits only,
        /// because non-digit characters are not rejected here.
        /// </summary>
        internal static int Mod10(string ziffern)
        {
            int summe = 0;
            bool dreifach = true;
            for (int p = ziffern.Length - 1; p >= 0; p--)
            {
                summe += (ziffern[p] - '0') * (dreifach ? 3 : 1);
                dreifach = !dreifach;
            }
            return (10 - summe % 10) % 10;
        }

        /// <summary>
        /// Appends the check digit when exactly 13 digits are given, so "1234567890123" becomes 14
        /// digits; any other input comes back trimmed but otherwise unchanged, and ZXing reports
        /// the problem later.
        /// </summary>
        internal static string ItfInhalt(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length != 13 || !t.All(ch => ch >= '0' && ch <= '9')) return t;
            return t + Mod10(t).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Validates input before a code is drawn. For ITF-14 the trimmed text must contain only
        /// digits and have an even length or exactly 13 digits. For EAN-13, EAN-8, UPC-A and
        /// ITF-14, the last digit is compared with Mod10 of the ones before it, but only when the
        /// text has the full length and contains only digits. Shorter input passes here so the
        /// library or ItfInhalt can add the check digit.
        /// </summary>
        internal static void PruefzifferPruefen(string kind, string text)
        {
            if (kind == "ITF14")
            {
                string t = (text ?? "").Trim();
                if (t.Length > 0)
                {
                    if (!t.All(ch => ch >= '0' && ch <= '9') || (t.Length % 2 == 1 && t.Length != 13))
                        throw new Exception(Language.L("Ein ITF-14 hat genau 14 Ziffern – oder 13, dann setzen wir die Prüfziffer selbst. „{0}“ hat {1} Zeichen.", t, t.Length));
                }
                // Only ITF-14 is checked against trimmed text; the other kinds are measured
                // exactly as given, so surrounding spaces skip the check-digit test.
                text = t;
            }
            int laenge = kind == "EAN13" ? 13 : kind == "EAN8" ? 8 : kind == "UPCA" ? 12 : kind == "ITF14" ? 14 : 0;
            if (laenge == 0 || text == null || text.Length != laenge || !text.All(ch => ch >= '0' && ch <= '9')) return;
            int richtig = Mod10(text.Substring(0, laenge - 1));
            if (text[laenge - 1] - '0' != richtig)
                throw new Exception(Language.L("Die letzte Ziffer von {0} ist die Prüfziffer – richtig wäre {1}, nicht {2}. Prüfe die Nummer, oder tippe nur die ersten {3} Ziffern ein: Die Prüfziffer setzen wir dann selbst.",
                    text, richtig, text[laenge - 1], laenge - 1));
        }

        /// <summary>
        /// Turns a ZXing exception into a user message by looking for words in its English text:
        /// "checksum" becomes a check-digit hint, the "should be … digits long, but got N" pattern
        /// is reworded with the expected and actual lengths, and any other mention of digits means
        /// "digits only". All other errors get a general message with the shortened input.
        /// </summary>
        private static Exception CodeFehler(string kind, string text, Exception ex)
        {
            string meldung = ex.Message ?? "";
            string name = Friendly(kind);
            if (meldung.IndexOf("checksum", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Exception(Language.L("Die Prüfziffer von {0} stimmt nicht. Prüfe die Nummer, oder lass die letzte Ziffer weg – sie wird dann ergänzt.", Kurz(text)));
            Match m = Regex.Match(meldung, "should be (.+?) digits long, but got (\\d+)", RegexOptions.IgnoreCase);
            if (m.Success)
                return new Exception(Language.L("{0} braucht {1} Ziffern, eingegeben sind {2}.", name, m.Groups[1].Value.Replace(" or ", "/"), m.Groups[2].Value));
            if (meldung.IndexOf("digit", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Exception(Language.L("{0} darf nur Ziffern enthalten.", name));
            return new Exception(Language.L("{0} lässt sich aus „{1}“ nicht erzeugen. Prüfe Länge und erlaubte Zeichen – der Hinweis unter dem Eingabefeld nennt sie.", name, Kurz(text)));
        }

        /// <summary>
        /// Quiet zone in modules on each side of a code. It is passed to ZXing as Margin and added
        /// twice to the module count wherever module widths are derived, so CodeOhneCache,
        /// Punktgenau and Druckwarnungen must all use these same values.
        /// </summary>
        internal static int Ruhezone(string kind)
        {
            if (kind == "EAN13") return 11;
            if (kind == "UPCA" || kind == "UPCE") return 9;
            if (kind == "EAN8") return 7;
            if (kind == "QR") return 4;
            if (kind == "PDF417") return 2;
            if (kind == "Aztec") return 0;
            return 1;
        }

        /// <summary>
        /// Collects printer warnings for a document: text fonts missing on this machine, and
        /// barcodes whose module would get fewer than two printer dots at dpi. Values below 72 dpi
        /// skip the barcode test. inhalt supplies the final content per item, and falls back to the
        /// raw item text when it is null; an exception from it just skips that item. skalierung
        /// scales every width and treats zero or negative values as 1.
        /// </summary>
        public static List<string> Druckwarnungen(LabelDocument d, int dpi, Func<LabelItem, string> inhalt, double skalierung = 1)
        {
            var warnungen = new List<string>();
            if (d == null || d.Items == null) return warnungen;

            var fehlend = new List<string>();
            foreach (LabelItem i in d.Items)
            {
                if (i == null || i.Kind != "Text" || i.NichtDrucken) continue;
                string schrift = (i.Font ?? "").Trim();
                if (schrift.Length != 0 && SchriftName(schrift) == null && !fehlend.Contains(schrift))
                    fehlend.Add(schrift);
            }
            if (fehlend.Count > 0)
                warnungen.Add(Language.L("Diese Schriften gibt es auf diesem Rechner nicht; gedruckt wird mit Segoe UI: {0}. Auf dem Rechner, auf dem das Etikett entstanden ist, sah es anders aus.",
                    String.Join(", ", fehlend.ToArray())));
            if (dpi < 72) return warnungen;

            double faktor = skalierung > 0 ? skalierung : 1;
            var zuFein = new List<string>();
            foreach (LabelItem i in d.Items)
            {
                if (i == null || !IsBarcode(i.Kind) || i.NichtDrucken) continue;
                string text;
                try
                {
                    text = inhalt == null ? i.Text : inhalt(i);
                }
                catch
                {
                    text = null;
                }
                if (String.IsNullOrEmpty(text)) continue;

                // Wide Code 39 has its own bar widths, so the narrow bar width chosen by
                // Code39Masse is what gets tested.
                if (BreitCode39(i))
                {
                    int schmal, breit;
                    if (Code39Masse(text, i.Width * faktor, dpi, out schmal, out breit) && schmal < 2)
                        zuFein.Add(Friendly(i.Kind) + " „" + Kurz(text) + "“ (" + schmal + ")");
                }
                else
                {
                    // A module count of zero means the content could not be encoded, and it is
                    // skipped here because drawing reports that error.
                    int module = Modulzahl(i.Kind, text, i.Ecc);
                    if (module <= 0) continue;
                    // Module width is the available width divided by modules plus both quiet
                    // zones, converted to dots. Example: EAN-13 has 95 modules and 11 + 11 quiet,
                    // 117 in all; at 25 mm and 203 dpi each module gets 25 / 117 = 0.214 mm, which
                    // is 1.7 dots, so a warning is added. At 30 mm it gets 2.05 dots and passes.
                    // 2D codes use the smaller side of the item.
                    double breiteMm = (Flaechencode(i.Kind) ? Math.Min(i.Width, i.Height) : i.Width) * faktor;
                    double modulMm = breiteMm / (module + 2 * Ruhezone(i.Kind));
                    double punkte = modulMm / 25.4 * dpi;
                    if (punkte < 2)
                        zuFein.Add(Friendly(i.Kind) + " „" + Kurz(text) + "“ (" + punkte.ToString("0.#") + ")");
                }
            }
            if (zuFein.Count > 0)
                warnungen.Add(Language.L("Diese Strichcodes werden so fein, dass der Drucker sie nicht sauber setzen kann - ein Modul bekommt weniger als zwei Druckpunkte: {0}. Mach sie breiter oder kürze ihren Inhalt, sonst liest der Scanner sie nur manchmal.",
                    String.Join("; ", zuFein.ToArray())));
            return warnungen;
        }

        /// <summary>
        /// Shortens text for messages to 16 characters plus an ellipsis, after turning line breaks
        /// into spaces.
        /// </summary>
        private static string Kurz(string text)
        {
            string t = (text ?? "").Replace('\n', ' ').Trim();
            if (t.Length <= 16) return t;
            return t.Substring(0, 16) + "…";
        }

        private static string Friendly(string kind)
        {
            if (kind == "GS1_128") return "GS1-128";
            if (kind == "Code128") return "Code 128";
            if (kind == "Code39") return "Code 39";
            if (kind == "Code93") return "Code 93";
            if (kind == "ITF14") return "ITF-14";
            if (kind == "EAN13") return "EAN-13";
            if (kind == "EAN8") return "EAN-8";
            return kind;
        }

        /// <summary>
        /// Maps "L", "M", "Q" or "H" to a QR error correction level; any other value yields null,
        /// and callers then set no hint, so the library default applies.
        /// </summary>
        internal static ErrorCorrectionLevel QrStufe(string ecc)
        {
            if (ecc == "L") return ErrorCorrectionLevel.L;
            if (ecc == "M") return ErrorCorrectionLevel.M;
            if (ecc == "Q") return ErrorCorrectionLevel.Q;
            if (ecc == "H") return ErrorCorrectionLevel.H;
            return null;
        }

        /// <summary>
        /// Counts a code's modules, quiet zone excluded, by asking ZXing for the smallest possible
        /// drawing: width and height 1 and margin 0, so the returned pixel width is taken as the
        /// module count. GS1-128 and ITF-14 content is prepared the same way as in CodeOhneCache,
        /// so the counts match the real bitmap. Any failure, or empty text, gives 0.
        /// </summary>
        public static int Modulzahl(string kind, string text, string ecc = null)
        {
            if (String.IsNullOrEmpty(text)) return 0;
            try
            {
                var writer = new BarcodeWriterPixelData();
                writer.Format = FormatOf(kind == "GS1_128" ? "Code128" : kind);
                writer.Options = new EncodingOptions { Width = 1, Height = 1, Margin = 0, PureBarcode = true };
                ErrorCorrectionLevel stufe = kind == "QR" ? QrStufe(ecc) : null;
                if (stufe != null)
                    writer.Options.Hints[EncodeHintType.ERROR_CORRECTION] = stufe;
                if (kind == "ITF14") text = ItfInhalt(text);
                PixelData pixels = writer.Write(kind == "GS1_128" ? "ñ" + text : text);
                return pixels.Width;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only Code 39 with a bar ratio of exactly 3 takes the in-house path with printer-pixel
        /// bar widths; every other ratio is drawn by ZXing.
        /// </summary>
        internal static bool BreitCode39(LabelItem i)
        {
            return i != null && i.Kind == "Code39" && i.Verhaeltnis == 3;
        }

        /// <summary>
        /// Builds one row of pixels for Code 39, true for bar and false for space. The text is
        /// wrapped in '*' start and stop characters. Each character has 9 elements, read from bit 8
        /// down to bit 0 of its pattern; even positions are bars, and a set bit makes the element
        /// breit pixels wide instead of schmal. One narrow space separates characters, and one
        /// narrow space is added at each end. A '*' inside the text, or any character outside
        /// Code39Zeichen, throws.
        /// </summary>
        internal static bool[] Code39Striche(string text, int schmal, int breit)
        {
            var striche = new List<bool>();
            for (int n = 0; n < schmal; n++) striche.Add(false);
            string s = "*" + (text ?? "") + "*";
            for (int p = 0; p < s.Length; p++)
            {
                char z = s[p];
                int muster;
                if (z == '*' && (p == 0 || p == s.Length - 1))
                {
                    muster = Code39Stern;
                }
                else
                {
                    int index = Code39Zeichen.IndexOf(z);
                    if (index < 0)
                        throw new Exception(Language.L("Das Zeichen „{0}“ gibt es in Code 39 nicht. Erlaubt sind Großbuchstaben, Ziffern, Leerzeichen und - . $ / + %.", z));
                    muster = Code39Muster[index];
                }
                for (int e = 0; e < 9; e++)
                {
                    bool strich = e % 2 == 0;
                    int anzahl = ((muster >> (8 - e)) & 1) == 1 ? breit : schmal;
                    for (int n = 0; n < anzahl; n++) striche.Add(strich);
                }
                if (p < s.Length - 1)
                    for (int n = 0; n < schmal; n++) striche.Add(false);
            }
            for (int n = 0; n < schmal; n++) striche.Add(false);
            return striche.ToArray();
        }

        /// <summary>
        /// Picks the largest narrow width n and wide width w in printer pixels that fit breiteMm,
        /// keeping the ratio w/n between 2.2 and 3, with w larger first for each n. The total is
        /// characters × (6n + 3w) + gaps (characters − 1) × n + 2n margins, which matches
        /// Code39Striche. Example: "AB" (4 characters with the stars) at 20 mm and 203 dpi gives
        /// 159 px; n = 3 is too wide even with w = 7 (171 px), while n = 2 and w = 6 needs 130 px
        /// and is chosen.
        /// </summary>
        internal static bool Code39Masse(string text, double breiteMm, int dpi, out int schmal, out int breit)
        {
            schmal = 1;
            breit = 2;
            // Returns false only for empty text or characters Code 39 cannot encode; in both cases
            // the out values stay at 1 and 2.
            if (String.IsNullOrEmpty(text)) return false;
            foreach (char z in text)
                if (Code39Zeichen.IndexOf(z) < 0) return false;

            int zeichen = text.Length + 2;
            // The small epsilon keeps a width that is exactly a whole number of pixels from losing
            // one pixel to floating-point rounding.
            int verfuegbar = (int)Math.Floor(breiteMm / 25.4 * dpi + 1e-9);
            // The search starts at n = available / (characters × 13), an upper bound since every
            // character needs at least 6n + 3 × 2.2n = 19.2n.
            for (int n = Math.Max(1, verfuegbar / Math.Max(1, zeichen * 13)); n >= 1; n--)
            {
                for (int w = (int)Math.Floor(3.0 * n); w >= Math.Max(n + 1, (int)Math.Ceiling(2.2 * n)); w--)
                {
                    int gesamt = zeichen * (6 * n + 3 * w) + (zeichen - 1) * n + 2 * n;
                    if (gesamt <= verfuegbar)
                    {
                        schmal = n;
                        breit = w;
                        return true;
                    }
                }
            }
            // Nothing fits, even with n = 1 and w = 3, so the thinnest pattern is used and drawn
            // wider than the item; true is still returned, and Druckwarnungen flags schmal below
            // 2.
            schmal = 1;
            breit = 2;
            return true;
        }

        /// <summary>
        /// Draws wide Code 39 directly in printer pixels at ZielDpi: one row of pixels is built
        /// from the bar pattern and copied into every row of a Bgra32 buffer (black bars, white
        /// spaces, opaque). The bitmap's dpi is set to the target dpi, so its pixels match printer
        /// dots one to one.
        /// </summary>
        private static BitmapSource Code39Bild(LabelItem i, string text)
        {
            int dpi = ZielDpi;
            int schmal, breit;
            // When the text cannot be measured, this call raises Code39Striche's message naming
            // the unsupported character; empty text does not throw and continues with the default
            // widths 1 and 2.
            if (!Code39Masse(text, i.Width, dpi, out schmal, out breit))
                Code39Striche(text, 1, 2);
            bool[] striche = Code39Striche(text, schmal, breit);
            int breitePx = striche.Length;
            int hoehePx = Math.Max(1, (int)Math.Round(i.Height / 25.4 * dpi));
            byte[] zeile = new byte[breitePx * 4];
            for (int x = 0; x < breitePx; x++)
            {
                byte wert = (byte)(striche[x] ? 0 : 255);
                int o = x * 4;
                zeile[o] = wert;
                zeile[o + 1] = wert;
                zeile[o + 2] = wert;
                zeile[o + 3] = 255;
            }
            byte[] pixel = new byte[breitePx * hoehePx * 4];
            for (int y = 0; y < hoehePx; y++)
                Buffer.BlockCopy(zeile, 0, pixel, y * breitePx * 4, breitePx * 4);
            BitmapSource bmp = BitmapSource.Create(breitePx, hoehePx, dpi, dpi, PixelFormats.Bgra32, null, pixel, breitePx * 4);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Shows the Code 39 bitmap at its exact printer width, PixelWidth × 96 / dpi units,
        /// centred in a Grid that takes the item size, so the bars are neither stretched nor
        /// squeezed to fill the box. Nearest-neighbour scaling keeps bar edges hard.
        /// </summary>
        private static FrameworkElement Code39Element(LabelItem i, BitmapSource bild)
        {
            double dpi = ZielDpi;
            var img = new System.Windows.Controls.Image
            {
                Source = bild,
                Stretch = Stretch.Fill,
                Width = bild.PixelWidth * 96.0 / dpi,
                Height = i.Height * Mm,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            return new Grid { Children = { img } };
        }

        /// <summary>
        /// Renders with ZXing in two passes. The first write at size 1 returns the code's natural
        /// size in modules including the quiet zone. The second write uses a whole-number multiple
        /// of that size, so every module has the same number of pixels, which Punktgenau relies on
        /// when it checks divisibility.
        /// </summary>
        private static BitmapSource CodeOhneCache(LabelItem i, string text)
        {
            if (BreitCode39(i)) return Code39Bild(i, text);

            BarcodeWriterPixelData writer = new BarcodeWriterPixelData();
            writer.Format = FormatOf(i.Kind == "GS1_128" ? "Code128" : i.Kind);
            // GS1-128 is written as Code 128 with a leading "ñ" added to the content; Modulzahl
            // adds the same prefix, so both count the same modules.
            string inhalt = i.Kind == "GS1_128" ? "ñ" + text : i.Kind == "ITF14" ? ItfInhalt(text) : text;
            writer.Options = new EncodingOptions { Width = Side(i.Width), Height = Side(i.Height), Margin = Ruhezone(i.Kind), PureBarcode = true };
            if (i.Kind == "QR")
            {
                ErrorCorrectionLevel ecl = QrStufe(i.Ecc);
                if (ecl != null)
                    writer.Options.Hints[EncodeHintType.ERROR_CORRECTION] = ecl;
            }
            writer.Options.Width = 1;
            writer.Options.Height = 1;

            PixelData pixels = writer.Write(inhalt);

            int zielBreitePx = Side(i.Width);
            int zielHoehePx = Side(i.Height);
            // Horizontal factor: target pixels divided by natural width, rounded and at least 1.
            // Example: EAN-13 at 30 mm is 354 target pixels over 117 natural modules, which rounds
            // to 3 for a width of 351 px.
            int z = pixels.Width > 0 ? Math.Max(1, (int)Math.Round(zielBreitePx / (double)pixels.Width)) : 1;
            writer.Options.Width = pixels.Width * z;
            bool zweidimensional = i.Kind == "QR" || i.Kind == "DataMatrix" || i.Kind == "PDF417" || i.Kind == "Aztec";
            int zh;
            // 2D codes use the smaller of the horizontal and vertical factors for both axes, so
            // modules stay square and the code fits both sides.
            if (zweidimensional)
            {
                zh = pixels.Height > 0 ? Math.Max(1, (int)Math.Round(zielHoehePx / (double)pixels.Height)) : 1;
                int zahl = Math.Max(1, Math.Min(z, zh));
                writer.Options.Width = pixels.Width * zahl;
                writer.Options.Height = pixels.Height * zahl;
            }
            else
                writer.Options.Height = Math.Max(1, (int)Math.Round(writer.Options.Width * i.Height / Math.Max(0.01, i.Width)));

            PixelData output = writer.Write(inhalt);
            BitmapSource bmp = BitmapSource.Create(output.Width, output.Height, 96, 96, PixelFormats.Bgra32, null, output.Pixels, output.Width * 4);
            bmp.Freeze();
            return bmp;
        }
        private static TextAlignment Align(string a)
        {
            switch (a)
            {
                case "Mitte": return TextAlignment.Center;
                case "Rechts": return TextAlignment.Right;
                default: return TextAlignment.Left;
            }
        }
        /// <summary>
        /// Lazily filled set of installed family names, both Source and every localized name,
        /// compared without case; it is built once per process and never refreshed.
        /// </summary>
        private static HashSet<string> vorhandeneSchriften;
        private static HashSet<string> Vorhanden()
        {
            if (vorhandeneSchriften == null)
            {
                var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var f in Fonts.SystemFontFamilies)
                    {
                        s.Add(f.Source);
                        foreach (var nm in f.FamilyNames.Values) s.Add(nm);
                    }
                }
                catch { }
                vorhandeneSchriften = s;
            }
            return vorhandeneSchriften;
        }

        /// <summary>
        /// Resolved font names keyed by the requested name, null results included, so unknown fonts
        /// are measured only once.
        /// </summary>
        private static readonly Dictionary<string, string> aufgeloest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the family name to use for a requested font, or null when no usable family is
        /// found; callers then fall back to Segoe UI. Empty or blank input gives null without being
        /// cached.
        /// </summary>
        public static string SchriftName(string wunsch)
        {
            string name = (wunsch ?? "").Trim();
            if (name.Length == 0) return null;
            string hit;
            if (aufgeloest.TryGetValue(name, out hit)) return hit;
            var res = Aufloesen(name);
            aufgeloest[name] = res;
            return res;
        }
        /// <summary>
        /// Style suffixes that may be appended to a family name. Multi-word and longer suffixes
        /// come before their shorter parts, so "Segoe UI Semi Bold" loses "Semi Bold" and becomes
        /// "Segoe UI" instead of "Segoe UI Semi"; keep that order when adding entries.
        /// </summary>
        private static readonly string[] Schnitte = { "Semi Bold", "Ultra Light", "Extra Light", "Semibold", "Demibold", "Extralight",
            "Semilight", "Black", "Heavy", "Bold", "Medium", "Light", "Thin", "Italic", "Oblique" };
        public static readonly string[] Schriften = { "Segoe UI", "Arial", "Times New Roman", "Courier New", "Verdana", "Georgia", "Calibri", "Consolas", "Tahoma", "Trebuchet MS" };
        /// <summary>
        /// Tries the name itself, first as a listed family and then by measurement, and after that
        /// the name with one trailing style suffix removed; for example "Arial Bold" resolves to
        /// "Arial" if "Arial Bold" is not usable on its own. Only a single suffix is removed.
        /// </summary>
        private static string Aufloesen(string name)
        {
            var vorhandene = Vorhanden();
            if (vorhandene.Contains(name)) return name;
            if (Setzbar(name)) return name;

            foreach (string sufx in Schnitte)
            {
                if (name.Length <= sufx.Length + 1) continue;
                if (!name.EndsWith(" " + sufx, StringComparison.OrdinalIgnoreCase)) continue;
                string basis = name.Substring(0, name.Length - sufx.Length - 1).Trim();
                if (basis.Length == 0) continue;
                if (vorhandene.Contains(basis) || Setzbar(basis)) return basis;
            }
            return null;
        }

        /// <summary>
        /// Decides whether WPF can really set a family: WPF quietly falls back for unknown names,
        /// so a sample whose width equals that of a surely unknown family means fallback. Any
        /// exception counts as not usable.
        /// </summary>
        private static bool Setzbar(string familie)
        {
            try
            {
                double breite = Probebreite(familie);
                double ersatz = Probebreite("ZzGibtEsKeineSolcheSchriftZz");
                return Math.Abs(breite - ersatz) > 0.01 && breite > 0;
            }
            catch { return false; }
        }

        private static double Probebreite(string familie)
        {
            var t = new TextBlock { Text = "Hamburgefonstiv 0123", FontFamily = new FontFamily(familie), FontSize = 48 };
            t.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return t.DesiredSize.Width;
        }
        public const double KleinsteSchrift = 5;
        /// <summary>
        /// Family for a text item: the resolved font, or Segoe UI when the item, its font or the
        /// resolution is missing; Druckwarnungen reports the same fallback.
        /// </summary>
        public static FontFamily Textschrift(LabelItem i)
        {
            return new FontFamily(SchriftName(i == null ? null : i.Font) ?? "Segoe UI");
        }

        /// <summary>
        /// Builds the element for one item at its size and rotation. Placeholders are filled by
        /// Store.Resolve from the data row and the sequence number. For GS1-128 the converted text
        /// feeds the bars while the untouched input stays in anzeige for the text line. Barcodes
        /// with text shown below go through MitKlartext, except 2D codes, which never get one.
        /// </summary>
        public static FrameworkElement Element(LabelItem i, Dictionary<string, string> row, int number, int digits)
        {
            string text = Store.Resolve(i.Text, row, number, digits);
            string anzeige = text;
            if (i.Kind == "GS1_128") text = Gs1.FuerCode(text);
            FrameworkElement el;
            if (i.Kind == "Text")
            {
                el = new TextBlock
                {
                    Text = text,
                    FontSize = i.FontSize * 96.0 / 72.0,
                    FontFamily = Textschrift(i),
                    FontWeight = i.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = i.Kursiv ? FontStyles.Italic : FontStyles.Normal,
                    Foreground = i.Invers ? Brushes.White : Brushes.Black,
                    Background = i.Invers ? Brushes.Black : null,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = Align(i.Align)
                };
            }
            else if (i.Kind == "Logo" || i.Kind == "Bild")
            {
                el = new System.Windows.Controls.Image { Source = Embedded(i.ImageData), Stretch = Stretch.Uniform };
            }
            else if (i.Kind == "Linie")
            {
                el = new Rectangle { Fill = Brushes.Black };
            }
            else if (i.Kind == "Rechteck")
            {
                el = Rahmen(i);
            }
            else if (i.Klartext && !Flaechencode(i.Kind))
            {
                el = MitKlartext(i, text, anzeige);
            }
            else
            {
                el = Strichcode(i, text);
            }
            var tb = el as TextBlock;
            // Fitting only ever shrinks text. The result is not allowed below KleinsteSchrift (5
            // pt), or below the item's own size when that is smaller. Example: 12 pt text that
            // fits only at 3.2 pt is set at 5 pt and may still overflow, which Befunde then
            // reports.
            if (tb != null && i.SchriftAnpassen && i.Width > 0 && i.Height > 0)
            {
                double pass = PassendeSchrift(tb, i.Width, i.Height);
                if (pass < i.FontSize) tb.FontSize = Math.Max(pass, Math.Min(KleinsteSchrift, i.FontSize)) * 96.0 / 72.0;
            }

            el.Width = i.Width * Mm;
            el.Height = i.Height * Mm;
            // The rotation uses the default origin at the element's top-left corner; Drehrahmen
            // rotates about the same corner, so the bounds check in Befunde matches what is drawn.
            el.RenderTransform = new RotateTransform(i.Rotation);
            return el;
        }

        /// <summary>
        /// Places a barcode bitmap: wide Code 39 uses its own exact sizing, other codes try
        /// Punktgenau for whole printer dots per module. When that is impossible, the bitmap is
        /// stretched uniformly into the item box with nearest-neighbour scaling, so module widths
        /// may then vary by a dot.
        /// </summary>
        private static FrameworkElement Strichcode(LabelItem i, string text)
        {
            BitmapSource bild = Code(i, text);
            if (BreitCode39(i)) return Code39Element(i, bild);
            FrameworkElement el = Punktgenau(i, text, bild);
            if (el == null)
            {
                el = new System.Windows.Controls.Image { Source = bild, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(el, BitmapScalingMode.NearestNeighbor);
            }
            return el;
        }

        /// <summary>
        /// Draws a frame: the line width is given in millimetres, with 1 unit when it is not
        /// positive; corner radius is clamped to 0..half the shorter side, so large values give
        /// round ends instead of distorted corners.
        /// </summary>
        private static FrameworkElement Rahmen(LabelItem i)
        {
            double staerke = i.Rahmen > 0 ? i.Rahmen * Mm : 1;
            double radius = Math.Max(0, Math.Min(Math.Min(i.Width, i.Height) / 2, i.Ecken)) * Mm;
            return new Rectangle
            {
                Stroke = Brushes.Black,
                StrokeThickness = staerke,
                Fill = i.Gefuellt ? Brushes.Black : null,
                RadiusX = radius,
                RadiusY = radius
            };
        }

        internal static bool Flaechencode(string kind)
        {
            return kind == "QR" || kind == "DataMatrix" || kind == "PDF417" || kind == "Aztec";
        }

        /// <summary>
        /// Height in millimetres of the text line under a barcode: 20 % of the item height, kept
        /// between 2 and 4 mm; 15 mm gives 3 mm, and 30 mm gives 4 mm.
        /// </summary>
        public static double KlartextHoehe(double gesamt)
        {
            return Math.Max(2, Math.Min(4, gesamt * 0.2));
        }

        /// <summary>
        /// Inverse of KlartextHoehe: the total height needed so that the bars keep the given height
        /// once the text line is taken off. Example: 10 mm of bars gives 12.5 mm, whose 20 % text
        /// line of 2.5 mm leaves 10 mm; 6 mm gives 8 mm and 20 mm gives 24 mm, where the 2 and 4 mm
        /// limits apply.
        /// </summary>
        public static double HoeheMitKlartext(double striche)
        {
            if (striche <= 8) return striche + 2;
            if (striche >= 16) return striche + 4;
            return striche / 0.8;
        }

        /// <summary>
        /// Text shown under the bars. Short numeric input gets the same check digit the code will
        /// contain, e.g. 12 EAN-13 digits become 13. GS1 input without brackets is split by
        /// Gs1.Zerlegen and written as "(key)value" pairs. Group separator characters (ASCII 29)
        /// and line breaks are removed so the line stays on one row.
        /// </summary>
        internal static string KlartextZeile(string kind, string eingabe)
        {
            string zeile = (eingabe ?? "").Trim();
            bool nurZiffern = zeile.Length > 0 && zeile.All(ch => ch >= '0' && ch <= '9');
            if (nurZiffern)
            {
                if ((kind == "EAN13" && zeile.Length == 12) || (kind == "EAN8" && zeile.Length == 7)
                    || (kind == "UPCA" && zeile.Length == 11) || (kind == "ITF14" && zeile.Length == 13))
                    zeile += Mod10(zeile).ToString(CultureInfo.InvariantCulture);
            }
            if (kind == "GS1_128" && zeile.IndexOf('(') < 0)
            {
                var teile = Gs1.Zerlegen(zeile);
                if (teile != null && teile.Count > 0)
                    zeile = String.Concat(teile.Select(p => "(" + p.Key + ")" + p.Value));
            }
            return zeile.Replace("\u001D", "").Replace('\n', ' ').Replace("\r", "");
        }

        /// <summary>
        /// Splits the item into bars and a text line: a copy of the item with its height reduced by
        /// KlartextHoehe (at least 0.5 mm) is drawn as the code, and the text goes in a second grid
        /// row below. The grid clips, so text wider than the item is cut off rather than spilling
        /// over.
        /// </summary>
        private static FrameworkElement MitKlartext(LabelItem i, string text, string eingabe)
        {
            double klartext = KlartextHoehe(i.Height);
            var code = new LabelItem
            {
                Kind = i.Kind,
                Text = i.Text,
                Ecc = i.Ecc,
                Verhaeltnis = i.Verhaeltnis,
                Width = i.Width,
                Height = Math.Max(0.5, i.Height - klartext)
            };
            FrameworkElement striche = Strichcode(code, text);
            striche.Width = code.Width * Mm;
            striche.Height = code.Height * Mm;
            var zeile = new TextBlock
            {
                Text = KlartextZeile(i.Kind, eingabe),
                FontFamily = new FontFamily("Arial"),
                FontSize = klartext * Mm / 1.18,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                TextTrimming = TextTrimming.None,
                TextWrapping = TextWrapping.NoWrap
            };
            var grid = new Grid { ClipToBounds = true };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(code.Height * Mm) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(striche);
            Grid.SetRow(zeile, 1);
            grid.Children.Add(zeile);
            return grid;
        }

        /// <summary>
        /// Printer resolution used for barcode sizing on the current thread; 0, the unset value on
        /// any thread, means 203 dpi.
        /// </summary>
        public static int ZielDpi
        {
            get { return zielDpi <= 0 ? 203 : zielDpi; }
        }

        /// <summary>
        /// Sets the target dpi for the current thread until the returned object is disposed, which
        /// restores the previous value, so scopes can nest with using. Values outside 96..1200 are
        /// stored as 0 and therefore give the 203 dpi default. Because the field is thread-static,
        /// the setting does not reach work done on other threads.
        /// </summary>
        public static IDisposable Aufloesung(int dpi)
        {
            int vorher = zielDpi;
            zielDpi = dpi >= 96 && dpi <= 1200 ? dpi : 0;
            return new Rueckgabe(() => { zielDpi = vorher; });
        }

        /// <summary>
        /// Cached Modulzahl; the lock is released during the encoding itself, so two threads may
        /// compute the same key, and the later one's write wins with the same value. Past 500
        /// entries the cache is emptied.
        /// </summary>
        private static int ModulzahlGemerkt(string kind, string text, string ecc = null)
        {
            string schluessel = kind + "\u0001" + (ecc ?? "") + "\u0001" + text;
            int module;
            lock (modulZwischenspeicher)
            {
                if (modulZwischenspeicher.TryGetValue(schluessel, out module)) return module;
            }
            module = Modulzahl(kind, text, ecc);
            lock (modulZwischenspeicher)
            {
                if (modulZwischenspeicher.Count > 500) modulZwischenspeicher.Clear();
                modulZwischenspeicher[schluessel] = module;
            }
            return module;
        }

        /// <summary>
        /// Sizes a ZXing bitmap so each module covers the same whole number of printer dots at
        /// ZielDpi, and returns null when that cannot be done so the caller stretches it instead.
        /// The bitmap width must be an exact multiple of modules plus quiet zones, as CodeOhneCache
        /// produces. Example: EAN-13 at 30 mm and 203 dpi gives floor(239.8 / 117) = 2 dots, so the
        /// image is 117 × 2 × 96 / 203 = 110.7 units wide, about 29.3 mm, centred in the box.
        /// </summary>
        internal static FrameworkElement Punktgenau(LabelItem i, string text, BitmapSource bild)
        {
            if (i == null || bild == null) return null;

            int module = ModulzahlGemerkt(i.Kind, text, i.Ecc);
            if (module <= 0) return null;
            int gesamt = module + 2 * Ruhezone(i.Kind);
            if (gesamt <= 0 || bild.PixelWidth % gesamt != 0) return null;
            int pxProModul = bild.PixelWidth / gesamt;
            bool flaeche = i.Kind == "QR" || i.Kind == "DataMatrix" || i.Kind == "PDF417" || i.Kind == "Aztec";
            // For 2D codes the module rows are the pixel height divided by pixels per module, and
            // the dots per module also have to fit the item height.
            int zeilen = flaeche ? bild.PixelHeight / Math.Max(1, pxProModul) : 0;
            if (flaeche && (zeilen <= 0 || bild.PixelHeight % pxProModul != 0)) return null;

            double dpi = ZielDpi;
            int punkte = (int)Math.Floor(i.Width / 25.4 * dpi / gesamt + 1e-9);
            if (flaeche) punkte = Math.Min(punkte, (int)Math.Floor(i.Height / 25.4 * dpi / zeilen + 1e-9));
            if (punkte < 1) return null;

            var img = new System.Windows.Controls.Image
            {
                Source = bild,
                Stretch = Stretch.Fill,
                Width = gesamt * punkte * 96.0 / dpi,
                Height = flaeche ? zeilen * punkte * 96.0 / dpi : i.Height * Mm,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            return new Grid { Children = { img } };
        }

        /// <summary>
        /// Bounding box of an item after rotation about its top-left corner, relative to that
        /// corner and in millimetres; negative sizes are treated as zero, and whole turns skip the
        /// transform.
        /// </summary>
        public static Rect Drehrahmen(LabelItem i)
        {
            var rahmen = new Rect(0, 0, Math.Max(0, i.Width), Math.Max(0, i.Height));
            if (Math.Abs(i.Rotation % 360) < 1e-9) return rahmen;
            return new RotateTransform(i.Rotation).TransformBounds(rahmen);
        }

        /// <summary>
        /// Builds a white, clipping canvas at label size with every printable item at its position.
        /// Measure, Arrange and UpdateLayout run here so the canvas can be rendered or measured
        /// without being shown in a window.
        /// </summary>
        public static Canvas Label(LabelDocument d, Dictionary<string, string> row, int number)
        {
            var canvas = new Canvas { Width = d.Width * Mm, Height = d.Height * Mm, Background = Brushes.White, ClipToBounds = true };
            foreach (LabelItem i in d.Items)
            {
                if (i.NichtDrucken) continue;
                FrameworkElement el = Element(i, row, number, d.SequenceDigits);
                Canvas.SetLeft(el, i.X * Mm);
                Canvas.SetTop(el, i.Y * Mm);
                canvas.Children.Add(el);
            }
            canvas.Measure(new System.Windows.Size(canvas.Width, canvas.Height));
            canvas.Arrange(new Rect(0, 0, canvas.Width, canvas.Height));
            canvas.UpdateLayout();
            return canvas;
        }

        /// <summary>
        /// Renders a laid-out element to a bitmap at dpi, rounding pixel sizes up; a 100 × 50 mm
        /// label at 300 dpi gives 1182 × 591 px. Sizes below one pixel or above 25 million pixels
        /// throw before any memory is allocated.
        /// </summary>
        public static BitmapSource Raster(FrameworkElement element, int dpi)
        {
            int breite = (int)Math.Ceiling(element.Width * dpi / 96.0);
            int hoehe = (int)Math.Ceiling(element.Height * dpi / 96.0);
            if (breite < 1 || hoehe < 1 || (long)breite * hoehe > 25000000L)
                throw new Exception("Druckfläche ist für den Bildexport zu groß (maximal 25 Megapixel).");
            element.Measure(new System.Windows.Size(element.Width, element.Height));
            element.Arrange(new Rect(0, 0, element.Width, element.Height));
            element.UpdateLayout();
            var rtb = new RenderTargetBitmap(breite, hoehe, dpi, dpi, PixelFormats.Pbgra32);
            rtb.Render(element);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Writes a PNG, retrying IOException up to twice with 80 ms pauses, so a file briefly held
        /// by another process does not fail the export; the third failure is rethrown.
        /// </summary>
        public static void Png(BitmapSource b, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(b));
            int versuche = 0;
            while (true)
            {
                try
                {
                    using (FileStream fs = File.Create(path))
                        encoder.Save(fs);
                    break;
                }
                catch (IOException)
                {
                    if (versuche >= 2) throw;
                    Thread.Sleep(80);
                }
                versuche++;
            }
        }

        /// <summary>
        /// Lists every pair of items whose boxes overlap by more than 0.5 mm in both directions,
        /// using X, Y, Width and Height as stored without rotation. Frames and lines are skipped
        /// because they are meant to lie under other items.
        /// </summary>
        public static List<string> Overlaps(LabelDocument d)
        {
            var ergebnis = new List<string>();
            for (int a = 0; a < d.Items.Count; a++)
            {
                for (int b = a + 1; b < d.Items.Count; b++)
                {
                    LabelItem p = d.Items[a];
                    LabelItem q = d.Items[b];
                    if (p.Kind == "Rechteck" || q.Kind == "Rechteck" || p.Kind == "Linie" || q.Kind == "Linie") continue;
                    double links = Math.Max(p.X, q.X);
                    double oben = Math.Max(p.Y, q.Y);
                    double rechts = Math.Min(p.X + p.Width, q.X + q.Width);
                    double unten = Math.Min(p.Y + p.Height, q.Y + q.Height);
                    double breite = rechts - links;
                    double hoehe = unten - oben;
                    if (breite > 0.5 && hoehe > 0.5)
                        ergebnis.Add(Language.L("{0} und {1} überlappen sich um {2} × {3} mm.",
                            Label(p), Label(q), breite.ToString("0.#"), hoehe.ToString("0.#")));
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Name of an item for overlap messages: quoted text cut to 18 characters for text items,
        /// otherwise the kind.
        /// </summary>
        private static string Label(LabelItem i)
        {
            if (i.Kind != "Text" || String.IsNullOrEmpty(i.Text)) return i.Kind;
            string t = i.Text.Replace('\r', ' ').Replace('\n', ' ');
            if (t.Length > 18) t = t.Substring(0, 18) + "…";
            return "„" + t + "“";
        }

        /// <summary>
        /// Runs PruefeObjekt on every printable item for one data row and sequence number and joins
        /// the messages.
        /// </summary>
        public static List<string> Check(LabelDocument d, Dictionary<string, string> row, int num)
        {
            var ergebnis = new List<string>();
            foreach (LabelItem i in d.Items)
            {
                if (!i.NichtDrucken) ergebnis.AddRange(PruefeObjekt(d, i, row, num));
            }
            return ergebnis;
        }

        /// <summary>
        /// Finds the largest font size in points, between 1 and 300, at which the text wraps within
        /// the box and no single word is wider than the box, so words are never broken to make the
        /// text fit. A binary search narrows the range to 0.05 pt and rounds down to 0.1 pt. It
        /// returns 1 when even 1 pt fails, 300 when 300 fits, and the current size for empty text
        /// or an empty box.
        /// </summary>
        public static double PassendeSchrift(TextBlock vorlage, double breiteMm, double hoeheMm)
        {
            string text = vorlage.Text ?? "";
            if (text.Trim().Length == 0 || breiteMm <= 0 || hoeheMm <= 0)
                return Math.Max(1, Math.Min(300, vorlage.FontSize * 72.0 / 96.0));
            double b = breiteMm * Mm;
            double h = hoeheMm * Mm;
            string[] woerter = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Each test builds fresh TextBlocks with the template's font settings; the 0.5 unit
            // tolerance keeps rounding in WPF measurement from rejecting a size that fits exactly.
            Func<double, bool> passt = pt =>
            {
                var probe = new TextBlock
                {
                    Text = text,
                    FontSize = pt * 96.0 / 72.0,
                    FontFamily = vorlage.FontFamily,
                    FontWeight = vorlage.FontWeight,
                    FontStyle = vorlage.FontStyle,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = vorlage.TextAlignment,
                    Width = b
                };
                probe.Measure(new System.Windows.Size(b, double.PositiveInfinity));
                if (probe.DesiredSize.Height > h + 0.5) return false;
                foreach (string wort in woerter)
                {
                    var w = new TextBlock
                    {
                        Text = wort,
                        FontSize = pt * 96.0 / 72.0,
                        FontFamily = vorlage.FontFamily,
                        FontWeight = vorlage.FontWeight,
                        FontStyle = vorlage.FontStyle
                    };
                    w.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    if (w.DesiredSize.Width > b + 0.5) return false;
                }
                return true;
            };
            if (!passt(1)) return 1;
            double unten = 1;
            double oben = 300;
            if (passt(oben)) return oben;
            while (oben - unten > 0.05)
            {
                double mitte = (unten + oben) / 2;
                if (passt(mitte)) unten = mitte;
                else oben = mitte;
            }
            return Math.Floor(unten * 10) / 10;
        }

        /// <summary>
        /// Height in millimetres that the template's text takes when wrapped at breiteMm with a
        /// font size of pt points.
        /// </summary>
        public static double TextHoehe(TextBlock vorlage, double pt, double breiteMm)
        {
            var t = new TextBlock
            {
                Text = vorlage.Text ?? "",
                FontSize = pt * 96.0 / 72.0,
                FontFamily = vorlage.FontFamily,
                FontWeight = vorlage.FontWeight,
                FontStyle = vorlage.FontStyle,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = vorlage.TextAlignment,
                Width = breiteMm * Mm
            };
            t.Measure(new System.Windows.Size(breiteMm * Mm, double.PositiveInfinity));
            return t.DesiredSize.Height / Mm;
        }

        /// <summary>
        /// Message texts only, from Befunde.
        /// </summary>
        public static List<string> PruefeObjekt(LabelDocument d, LabelItem i, Dictionary<string, string> row, int num)
        {
            return Befunde(d, i, row, num).Select(b => b.Text).ToList();
        }

        /// <summary>
        /// Checks one item and returns structured findings: "aussen" when its rotated box leaves
        /// the label by more than 0.01 mm, "hoehe" when wrapped text is taller than its box, and
        /// "fehler" when building the element throws, for example on a bad check digit or a missing
        /// picture. The text test measures the element after auto-fitting, so the message says
        /// whether the smallest allowed size was already tried.
        /// </summary>
        public static List<Befund> Befunde(LabelDocument d, LabelItem i, Dictionary<string, string> row, int num)
        {
            var befunde = new List<Befund>();
            try
            {
                FrameworkElement el = Element(i, row, num, d.SequenceDigits);
                Rect r = Drehrahmen(i);
                if (i.X + r.Left < -0.01 || i.Y + r.Top < -0.01 || i.X + r.Right > d.Width + 0.01 || i.Y + r.Bottom > d.Height + 0.01)
                {
                    befunde.Add(new Befund
                    {
                        Inhalt = i,
                        Art = "aussen",
                        Text = Language.L("{0} ragt über den Rand des Etiketts.", Beschreibung(i, row, num, d.SequenceDigits))
                    });
                }
                if (i.Kind == "Text")
                {
                    var tb = (TextBlock)el;
                    tb.Width = i.Width * Mm;
                    // The height is cleared so Measure reports the text's natural wrapped height
                    // instead of the fixed box height.
                    tb.Height = double.NaN;
                    tb.Measure(new System.Windows.Size(i.Width * Mm, double.PositiveInfinity));
                    if (tb.DesiredSize.Height > i.Height * Mm + 0.5)
                    {
                        befunde.Add(new Befund
                        {
                            Inhalt = i,
                            Art = "hoehe",
                            Text = i.SchriftAnpassen
                                ? Language.L("„{0}“ passt auch mit {1} pt nicht in seinen Rahmen.", Kurz(tb.Text), KleinsteSchrift)
                                : Language.L("„{0}“ ist zu lang für seinen Rahmen.", Kurz(tb.Text))
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                befunde.Add(new Befund
                {
                    Inhalt = i,
                    Art = "fehler",
                    Text = Language.L("{0}: {1}", Beschreibung(i, row, num, d.SequenceDigits), Language.L(ex.Message))
                });
            }
            return befunde;
        }

        /// <summary>
        /// Short description of an item for messages: resolved text for text items, the readable
        /// code name plus content for barcodes, and the translated kind otherwise. When placeholder
        /// resolution throws, the raw item text is shown.
        /// </summary>
        public static string Beschreibung(LabelItem i, Dictionary<string, string> row, int num, int digits)
        {
            string text;
            try
            {
                text = Store.Resolve(i.Text ?? "", row, num, digits);
            }
            catch
            {
                text = i.Text;
            }
            if (i.Kind == "Text") return Language.L("„{0}“", Kurz(text));
            if (IsBarcode(i.Kind)) return Language.L("{0} „{1}“", Friendly(i.Kind), Kurz(text));
            return Language.L(i.Kind);
        }

        /// <summary>
        /// Runs the given action on Dispose; Aufloesung uses it to restore the earlier dpi. It has
        /// no guard, so each Dispose call runs the action again.
        /// </summary>
        private sealed class Rueckgabe : IDisposable
        {
            private readonly Action zurueck;
            public Rueckgabe(Action zurueck) { this.zurueck = zurueck; }
            public void Dispose() { zurueck(); }
        }

        /// <summary>
        /// One check result: the item it belongs to, a kind code ("aussen", "hoehe" or "fehler")
        /// and the translated message.
        /// </summary>
        public sealed class Befund
        {
            public LabelItem Inhalt;
            public string Art;
            public string Text;
        }
    }
}
