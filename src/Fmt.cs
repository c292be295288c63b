/*
 * Shared helpers for the importers: reading a file under a size limit, little-endian numbers and
 * byte-pattern search, zlib inflation with a cap enforced during decompression, image signature
 * checks, number parsing and fitting an imported item onto the label. Operator warnings go through
 * Warn, which stores each text behind a hidden rank prefix. Order later sorts by that rank, most
 * important first, and strips the prefix. The named helpers such as EanUngueltig or Gedreht only
 * choose a rank and a translated sentence. Order must run once all warnings are gathered, because
 * until then entries still carry the prefix.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RalveNex
{
    // Einheit: Millimeter. Ursprung: oben links. Punkt Y wächst nach unten.
    public static class Fmt
    {
        /// <summary>
        /// A mil, a thousandth of an inch, is 0.0254 mm, so 100 mil become 2.54 mm.
        /// </summary>
        public const double MilToMm = 0.0254;
        // Eine Datei ist fremder Inhalt. Das Limit schützt den Arbeitsspeicher.
        public const long MaxFile = 64L * 1024 * 1024;
        /// <summary>
        /// Decompression cap in bytes, the same 64 MiB as MaxFile; Inflate enforces whatever limit
        /// its caller passes.
        /// </summary>
        public const long MaxInflate = 64L * 1024 * 1024;
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes, which still fits in an int.
        /// </summary>
        public const int MaxImage = 20 * 1024 * 1024;
        public const int MaxItems = 500;
        /// <summary>
        /// Side length in mm that Place gives an item whose width or height is missing, infinite or
        /// not positive.
        /// </summary>
        public const double MinSide = 5.0;
        public const double MaxWidth = 500;
        public const double MaxHeight = 1000;

        // Wichtigkeit einer Meldung. Je kleiner die Zahl, desto wichtiger.
        // Wichtige stehen vorn, Beiläufiges am Ende.
        public const int Critical = 1;
        public const int Important = 3;
        public const int Normal = 5;
        public const int Minor = 7;
        /// <summary>
        /// Warn stores this mark, then one rank digit, then the text; Order removes both characters
        /// before the list is shown.
        /// </summary>
        const char RankMark = '\x01';

        /// <summary>Datei lesen. Nach Länge, nie nach einer Vermutung.</summary>
        public static byte[] ReadFile(string path)
        {
            // All checks run before any byte is read, so a file over MaxFile is refused from its
            // reported length without loading it.
            var info = new FileInfo(path);
            if (!info.Exists) throw new Exception("Die Datei wurde nicht gefunden.");
            if (info.Length == 0) throw new Exception("Die Datei ist leer.");
            if (info.Length > MaxFile) throw new Exception("Die Datei ist groesser als 64 MB und wird nicht geoeffnet.");
            return File.ReadAllBytes(path);
        }

        // Little-Endian lesen
        public static int I32(byte[] d, int o)
        {
            if (o < 0 || o + 4 > d.Length) throw new Exception("Die Datei endet mitten in einem Datensatz.");
            // Byte o is the lowest, so bytes 01 02 00 00 give 513; a set top bit in byte o+3 lands
            // in the sign bit and the value comes out negative.
            return d[o] | d[o + 1] << 8 | d[o + 2] << 16 | d[o + 3] << 24;
        }
        public static int U16(byte[] d, int o)
        {
            if (o < 0 || o + 2 > d.Length) throw new Exception("Die Datei endet mitten in einem Datensatz.");
            return d[o] | d[o + 1] << 8;
        }

        public static bool Match(byte[] d, int o, byte[] pattern)
        {
            // A position outside the array, or a pattern running past its end, counts as no match
            // rather than an error, so any offset can be probed.
            if (o < 0 || o + pattern.Length > d.Length) return false;
            for (int i = 0; i < pattern.Length; i++) if (d[o + i] != pattern[i]) return false;
            return true;
        }
        public static int Find(byte[] d, byte[] pattern, int from)
        {
            // An empty pattern is never found and a negative start is treated as 0; the linear
            // scan returns the first hit at or after from, or -1.
            if (pattern.Length == 0) return -1;
            for (int i = Math.Max(0, from); i + pattern.Length <= d.Length; i++)
                if (Match(d, i, pattern)) return i;
            return -1;
        }
        public static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        /// <summary>zlib ist nicht vertrauenswürdig: eine kleine Datei kann den
        /// Arbeitsspeicher füllen. Die Obergrenze greift beim Entpacken
        /// selbst, nicht danach.</summary>
        public static byte[] Inflate(byte[] data, int offset, long limit)
        {
            // ZLIB-Kopf: CMF mit dem Deflate-Verfahren, FLG so, dass CMF+FLG durch 31
            // teilbar ist. Die zwei Kopfbytes werden übersprungen.
            if (offset < 0 || offset + 2 > data.Length) return null;
            if ((data[offset] & 0x0F) != 8) return null;
            // CMF × 256 + FLG must be a multiple of 31, e.g. 0x78 0x9C gives 30876 = 31 × 996; a
            // failed header returns null.
            if ((((data[offset] << 8) + data[offset + 1]) % 31) != 0) return null;
            try
            {
                // DeflateStream expects raw deflate data, so the stream starts after the two
                // header bytes.
                using (var input = new MemoryStream(data, offset + 2, data.Length - offset - 2, false))
                using (var z = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    // Counting per 80 KiB chunk before writing keeps output within one chunk of
                    // the limit, however small the compressed input is.
                    byte[] b = new byte[81920]; int n; long total = 0;
                    while ((n = z.Read(b, 0, b.Length)) > 0)
                    {
                        total += n;
                        // Overflow throws while corrupt data returns null, so a caller can tell an
                        // oversized stream from an unreadable one.
                        if (total > limit) throw new Exception("Der Inhalt der Datei ist nach dem Entpacken groesser als 64 MB.");
                        ms.Write(b, 0, n);
                    }
                    return ms.ToArray();
                }
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>An Position o ein darstellbares Bild? Welches Format, oder null.</summary>
        public static string ImageKind(byte[] d, int o)
        {
            // Signatures are tested at offset o, and Match turns a too-short tail into no match,
            // so every check is bounds-safe.
            if (Match(d, o, new byte[] { 0xFF, 0xD8, 0xFF })) return "jpg";
            if (Match(d, o, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "png";
            if (Match(d, o, new byte[] { 0x42, 0x4D })) return "bmp";
            if (Match(d, o, Ascii("GIF8"))) return "gif";
            if (Match(d, o, new byte[] { 0x49, 0x49, 0x2A, 0 }) || Match(d, o, new byte[] { 0x4D, 0x4D, 0, 0x2A })) return "tif";
            return null;
        }

        /// <summary>Zahl aus Text holen: „Pc. 29,7 mm“ wird 29,7. Leer oder nicht lesbar
        /// bekommt den angegebenen Vorschlag.</summary>
        public static double Number(string text, double fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            double value;
            // Commas become dots so decimal commas parse with the invariant culture: "29,7 mm"
            // becomes "29.7 mm".
            string cut = text.Trim().Replace(",", ".");
            var b = new StringBuilder();
            foreach (char c in cut)
            {
                // Only digits, dots and signs are kept, so "29.7 mm" becomes "29.7"; if the kept
                // characters do not form one number, TryParse fails and the fallback is returned.
                if (char.IsDigit(c) || c == '.' || c == '-' || c == '+') b.Append(c);
            }
            // NaN and infinity are rejected too, so a parsed result is always finite.
            if (double.TryParse(b.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value)) return value;
            return fallback;
        }

        /// <summary>Wert auf den Bereich von low bis high begrenzen.</summary>
        public static double Clamp(double value, double low, double high)
        {
            // Expects low ≤ high; a NaN value passes through unchanged because both comparisons
            // are false, which is why Place replaces NaN before clamping.
            return value < low ? low : (value > high ? high : value);
        }

        /// <summary>Ein Objekt aus einer Datei auf das Etikett legen: ungültige Maße
        /// ersetzen, Größe und Lage auf das Etikett begrenzen.</summary>
        public static void Place(LabelItem item, LabelDocument doc)
        {
            if (double.IsNaN(item.Width) || double.IsInfinity(item.Width) || item.Width <= 0) item.Width = MinSide;
            if (double.IsNaN(item.Height) || double.IsInfinity(item.Height) || item.Height <= 0) item.Height = MinSide;
            if (double.IsNaN(item.X) || double.IsInfinity(item.X)) item.X = 0;
            if (double.IsNaN(item.Y) || double.IsInfinity(item.Y)) item.Y = 0;
            // Size is limited before position, because the largest allowed X and Y depend on the
            // final size. Example: on a 50 × 30 label an item 60 wide at X 10 becomes 50 wide at X
            // 0; the 0.2 floors keep the range valid on a zero-sized label.
            item.Width = Clamp(item.Width, 0.2, Math.Max(0.2, doc.Width));
            item.Height = Clamp(item.Height, 0.2, Math.Max(0.2, doc.Height));
            // Math.Max keeps the upper bound at least 0, so an item as large as the label sits at
            // the origin.
            item.X = Clamp(item.X, 0, Math.Max(0, doc.Width - item.Width));
            item.Y = Clamp(item.Y, 0, Math.Max(0, doc.Height - item.Height));
            // A missing font size becomes 10, and any size is then held between 1 and 300.
            item.FontSize = Clamp(double.IsNaN(item.FontSize) || double.IsInfinity(item.FontSize) ? 10 : item.FontSize, 1, 300);
            if (double.IsNaN(item.Rotation) || double.IsInfinity(item.Rotation)) item.Rotation = 0;
        }

        // ---- Hinweise an den Bediener ----

        /// <summary>Ein Hinweis mit normalem Rang.</summary>
        public static void Warn(List<string> warnings, string text)
        {
            Warn(warnings, Normal, text);
        }

        /// <summary>Ein Hinweis mit Rang. Doppelte Sätze kommen nur einmal; mehr als
        /// 60 Hinweise werden nicht gesammelt.</summary>
        public static void Warn(List<string> warnings, int rank, string text)
        {
            // A null list or text is ignored, so callers need no checks.
            if (warnings == null || text == null) return;
            // Duplicates are compared without the rank prefix, so a sentence already stored keeps
            // its first rank even if it arrives again with a more important one.
            string key = Plain(text);
            for (int i = 0; i < warnings.Count; i++)
            {
                if (Plain(warnings[i]) == key) return;
            }
            // Deckel: Der Nutzer muss nicht alles sehen, aber den wichtigsten Teil.
            if (warnings.Count >= 60) return;
            // Ranks are clamped to 0–9 so the rank is exactly one digit; rank 12 is stored as 9.
            // The 60-entry cap above counts in arrival order, not by rank.
            if (rank < 0) rank = 0; if (rank > 9) rank = 9;
            // Eine feste Breite und ein Steuerzeichen davor: „10“ stünde sonst
            // zwischen „1“ und „2“ und zerstört die Ordnung, die es schaffen soll.
            warnings.Add(RankMark.ToString() + (char)('0' + rank) + Plain(text));
        }

        /// <summary>
        /// Ranked requires the mark plus room for the digit; Plain strips those two characters and
        /// returns any other text unchanged.
        /// </summary>
        static bool Ranked(string text) { return text != null && text.Length >= 2 && text[0] == RankMark; }
        static string Plain(string text) { return Ranked(text) ? text.Substring(2) : text; }

        /// <summary>Hinweise wichtigste zuerst; innerhalb eines Rangs in der bisherigen
        /// Reihenfolge. Hinweise ohne Rang kommen ans Ende.</summary>
        public static void Order(List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return;
            // Works on a copy with ten passes, one per rank, each taking that rank's entries in
            // stored order and dropping the prefix, so the sort is stable within a rank.
            var all = new List<string>(warnings);
            warnings.Clear();
            for (int level = 0; level <= 9; level++)
            {
                foreach (var w in all)
                {
                    if (Ranked(w) && w[1] == (char)('0' + level)) warnings.Add(w.Substring(2));
                }
            }
            // Entries without a prefix, including ones Order already processed, follow in their
            // existing order, so a second Order call changes nothing.
            foreach (var w in all) if (!Ranked(w)) warnings.Add(w);  // ohne Rang
        }

        /// <summary>Die Datei nennt mehr Objekte, als ein Etikett hier tragen kann. Der
        /// Rest fehlt, und wer das nicht erfährt, hält eine Rechnung ohne Adresse für fertig.</summary>
        public static void Abgeschnitten(List<string> warnings, int uebernommen)
        {
            // Critical rank puts this first; uebernommen is the number of objects actually kept.
            Warn(warnings, Critical, Language.L("Diese Datei enthält mehr Objekte, als ein Etikett hier tragen kann. Übernommen wurden die ersten {0}; alles danach fehlt. Bitte das Etikett im Ursprungsprogramm aufteilen oder dort entfernen, was nicht gedruckt werden soll.", uebernommen));
        }

        /// <summary>12 Stellen wurden zu einer 13-stelligen EAN ergänzt.</summary>
        public static void EanErgaenzt(List<string> warnings, string inhalt, int pruefziffer)
        {
            Warn(warnings, Important, Language.L("Der EAN-13-Inhalt „{0}“ hat nur zwölf Stellen. Die Prüfziffer {1} wurde berechnet und ergänzt. Bitte prüfen, ob das die richtige Nummer ist.", inhalt, pruefziffer));
        }

        /// <summary>Kein gültiger EAN-13-Inhalt; es wurde Code 128 eingesetzt.</summary>
        public static void EanUngueltig(List<string> warnings, string inhalt)
        {
            Warn(warnings, Critical, Language.L("Der Inhalt „{0}“ ist keine gültige EAN-13-Nummer (Länge oder Prüfziffer stimmen nicht). Es wurde Code 128 eingesetzt. Der Ausdruck trägt damit einen anderen Strichcode als die Vorlage.", inhalt));
        }

        /// <summary>Lässt sich der Text als Code 39 darstellen? Ziffern, Großbuchstaben,
        /// -.$/+% und Leerzeichen.</summary>
        public static bool Code39Moeglich(string text)
        {
            // Null or empty is not encodable, and a lowercase letter or any other symbol also
            // gives false.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') ||
                          c == '-' || c == '.' || c == ' ' || c == '$' || c == '/' || c == '+' || c == '%';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Code 39 ist im Original eingesetzt worden; dieses Programm zeichnet
        /// Code 128.</summary>
        public static void Code39Ersetzt(List<string> warnings)
        {
            Warn(warnings, Normal, Language.L("Der Strichcode ist im Original ein Code 39. Dieses Programm kennt Code 39 nicht und hat Code 128 eingesetzt. Bitte prüfen, ob der Scanner das annimmt."));
        }

        /// <summary>Eine Schriftart ist nicht vorhanden und wurde durch Segoe UI ersetzt.</summary>
        public static void SchriftErsetzt(List<string> warnings, string name)
        {
            Warn(warnings, Minor, Language.L("Die Schriftart „{0}“ ist in diesem Programm nicht vorhanden und wurde durch Segoe UI ersetzt.", name));
        }

        /// <summary>Eine nicht unterstützte Strichcodeart wurde als Code 128 gezeichnet.
        /// Das Etikett hat damit einen anderen Strichcode als die Vorlage.</summary>
        public static void CodeartErsetzt(List<string> warnings, string art)
        {
            Warn(warnings, Normal, Language.L("Die Strichcodeart „{0}“ wird nicht unterstützt. Es wurde Code 128 eingesetzt.", art));
        }

        /// <summary>Ein Objekt wird nicht unterstützt und fehlt im Etikett.</summary>
        public static void ObjektFehlt(List<string> warnings, string name)
        {
            Warn(warnings, Normal, Language.L("Das Objekt „{0}“ wird nicht unterstützt und fehlt im Etikett.", name));
        }

        /// <summary>Bis zu hoechstens Einträge aufzählen, den Rest zusammenfassen.</summary>
        public static string Aufzaehlung(List<string> alle, int hoechstens, string trenner)
        {
            if (alle == null || alle.Count == 0) return "";
            // Example: five entries with hoechstens 3 give the first three joined by trenner
            // inside the translated "and more" sentence; three or fewer are joined without it.
            string kopf = string.Join(trenner, alle.Take(hoechstens).ToArray());
            return alle.Count <= hoechstens ? kopf : Language.L("{0} und weitere", kopf);
        }

        /// <summary>Ein Bild, das gelesen wurde, sich aber nicht darstellen lässt. Übersprungen;
        /// ohne Wort fehlte das Objekt im Ausdruck ohne jede Spur.</summary>
        public static void BildUnlesbar(List<string> warnings)
        {
            Warn(warnings, Normal, Language.L("Ein Bildobjekt konnte nicht gelesen werden und wurde übersprungen."));
        }

        /// <summary>In der Datei stehen gedrehte Felder; sie wurden waagrecht übernommen.</summary>
        public static void Gedreht(List<string> warnings)
        {
            Warn(warnings, Important, Language.L("In dieser Datei stehen gedrehte Felder. Sie wurden waagrecht übernommen; die Drehung stellst du im Bearbeiten-Bereich beim jeweiligen Inhalt wieder ein."));
        }

        /// <summary>Einander überdeckende Objekte melden: ein Sammelhinweis, dann jede Stelle.</summary>
        public static void Overlaps(LabelDocument doc, List<string> warnings)
        {
            if (doc == null || warnings == null) return;
            List<string> stellen = Render.Overlaps(doc);
            if (stellen.Count == 0) return;
            // One summary at Important, then each location from Render.Overlaps as its own
            // Important entry; Warn's deduplication drops repeated locations.
            Warn(warnings, Important, Language.L("In diesem Etikett überdecken einander Objekte. Im Ursprungsprogramm sieht das oft anders aus, weil dort andere Schriften und Strichcodemaße gelten. Bitte die betroffenen Stellen ansehen."));
            foreach (string stelle in stellen) Warn(warnings, Important, stelle);
        }

        /// <summary>Einen Datenstrom lesen, höchstens limit Bytes; darüber mit tooBig abbrechen.</summary>
        public static byte[] Capped(Stream input, long limit, string tooBig)
        {
            // Same chunked loop as Inflate: the total is checked before each write, so memory
            // stays within one chunk of limit; the input stream is read but not disposed here.
            using (var ms = new MemoryStream())
            {
                byte[] b = new byte[81920]; int n; long total = 0;
                while ((n = input.Read(b, 0, b.Length)) > 0)
                {
                    total += n;
                    if (total > limit) throw new Exception(tooBig);
                    ms.Write(b, 0, n);
                }
                return ms.ToArray();
            }
        }

        /// <summary>Wie Capped, aber null statt eines Fehlers.</summary>
        public static byte[] CappedOrNull(Stream input, long limit)
        {
            // Any exception, a read error as well as the cap, becomes null.
            try { return Capped(input, limit, "zu gross"); }
            catch (Exception) { return null; }
        }

        /// <summary>EAN-Prüfziffer; -1, wenn ein Zeichen keine Ziffer ist.</summary>
        public static int EanCheckDigit(string twelve)
        {
            // Weights run from the right: the last of the twelve digits counts 3, the one before
            // it 1, alternating. "000000000001" sums to 3, giving (10 − 3) % 10 = 7; the outer %
            // 10 turns a sum ending in 0 into check digit 0.
            int sum = 0;
            for (int i = 0; i < twelve.Length; i++)
            {
                // Any character outside '0'–'9' yields a value outside 0–9 and ends with -1.
                int digit = twelve[twelve.Length - 1 - i] - '0';
                if (digit < 0 || digit > 9) return -1;
                sum += i % 2 == 0 ? digit * 3 : digit;
            }
            return (10 - sum % 10) % 10;
        }

        public static bool EanValid(string thirteen)
        {
            // Exactly 13 characters, the first twelve digits and the thirteenth equal to their
            // check digit; "4006381333931" passes.
            if (thirteen == null || thirteen.Length != 13) return false;
            int check = EanCheckDigit(thirteen.Substring(0, 12));
            return check >= 0 && check == thirteen[12] - '0';
        }
    }
}
