/*
 * Checks a label job against the roll stored for a printer, and keeps the local template library.
 * Rolle turns a ten-label test strip into offset and gap findings and works out the page height
 * for continuous media. It also builds the question and warning texts from a PrinterProfile.
 * Bibliothek keeps a JSON index in a folder under Store.Folder. Each change reads the whole index
 * with Liste, changes it in memory and writes it back with Store.Save, so entries whose file has
 * vanished drop out at the next write. Merken puts each stored entry first, and Begrenzen relies
 * on that order when it trims from the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Printing;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.PDF417;

namespace RalveNex
{
    /// <summary>
    /// Result of AusMessung: the constant offset from the target position, the drift per label, the
    /// gap derived from that drift, and whether the drift was too small to count.
    /// </summary>
    public sealed class Wanderungsbefund
    {
        public double Gleichversatz { get; set; }
        public double JeEtikett { get; set; }
        public double Luecke { get; set; }
        public bool SuchtLuecken { get; set; }
    }

    // Das Gerät schiebt das Band je Etikett um die Etikettenhöhe plus die Lücke darunter
    // weiter. Wer das falsch angibt, dessen Druck wandert Etikett für Etikett zur Seite
    // und läuft am Ende auf die nächste Lücke.
    public static class Rolle
    {
        // Aus der Strichprobe ausgerechnet: Lage des ersten und des letzten Strichs.
        public static Wanderungsbefund AusMessung(double strich1, double strich10, double soll = 10, int etiketten = 10)
        {
            // At least two labels are needed, because the drift is divided by etiketten - 1. Any
            // reading that is NaN, infinite, negative or 1000 and above also gives null.
            if (etiketten < 2) return null;
            if (!Brauchbar(strich1) || !Brauchbar(strich10) || !Brauchbar(soll)) return null;

            // Example: first mark at 12 mm and tenth at 39 mm over 10 labels gives (39 - 12) / 9 =
            // 3 mm per label. Gleichversatz is then 12 - 10 = 2.0 and Luecke is 3.0. Marks at 12
            // and 13 give about 0.11, below the 0.15 limit, so SuchtLuecken is true and Luecke is
            // 0.
            double jeEtikett = (strich10 - strich1) / (etiketten - 1);
            // Was sich über zehn Etiketten weder vor noch zurück bewegt, bleibt reine
            // Messabweichung. Damit aus den zwei Strichen keine Lücke hergeleitet wird, die
            // es an der Rolle gar nicht gibt.
            bool sucht = Math.Abs(jeEtikett) < 0.15;
            // Offset and gap are rounded to 0.1 mm. JeEtikett stays unrounded and is negative when
            // the print drifts backwards, which is why Luecke takes its absolute value.
            return new Wanderungsbefund
            {
                Gleichversatz = Math.Round(strich1 - soll, 1),
                JeEtikett = jeEtikett,
                Luecke = sucht ? 0 : Math.Round(Math.Abs(jeEtikett), 1),
                SuchtLuecken = sucht
            };
        }

        private static bool Brauchbar(double wert)
        {
            return !double.IsNaN(wert) && !double.IsInfinity(wert) && wert >= 0 && wert < 1000;
        }

        // Der neue Versatz wird auf halbe Millimeter gerundet und auf ±30 mm begrenzt.
        public static double VersatzKorrektur(double jetzigerOffsetY, double gleichversatz)
        {
            // Example: current OffsetY 1.5 with offset 2.2 gives -0.7, doubled -1.4, rounded -1,
            // halved -0.5. Math.Round rounds halves to even, so 0.25 becomes 0, not 0.5. A result
            // of -40 is clamped to -30.
            double neu = jetzigerOffsetY - gleichversatz;
            neu = Math.Round(neu * 2) / 2;
            return Math.Max(-30, Math.Min(30, neu));
        }

        /// <summary>
        /// Only continuous media (Medienart 2) gets a page height of its own. It is the pitch when
        /// that exceeds the label height by more than 0.05 mm, otherwise 0, meaning the label
        /// height is used. Roll 50 + gap 3 with a 50 mm label gives 53. The negated comparison also
        /// yields 0 when the pitch is NaN.
        /// </summary>
        public static double Seitenhoehe(PrinterProfile p, double etikettHoehe)
        {
            if (p == null || p.Medienart != 2) return 0;
            double teilung = p.Teilung();
            if (!(teilung > etikettHoehe + 0.05)) return 0;
            return teilung;
        }

        // Verhindert, dass eine Vorlage auf einer anderen Rolle als der gerade eingelegten
        // gedruckt wird.
        public static string Nachfrage(PrinterProfile p, double hoehe)
        {
            // Returns at most one question, or null when there is nothing to ask. The order sets
            // priority: first a failed last job, then a roll that was never confirmed, then a
            // height mismatch.
            if (p == null || p.RolleHoehe <= 0) return null;

            // LetzterDruckGut == false is not true for null, so only a recorded failure asks. If
            // the roll was confirmed after that failed job, this question is skipped.
            if (p.LetzterDruckGut == false && !Juenger(p.RolleBestaetigtAm, p.LetzterDruckAm))
                return Language.L("Der letzte Auftrag auf diesem Drucker kam nicht sauber heraus. "
                    + "Liegt noch dieselbe Rolle wie damals, oder wurde zwischendurch gewechselt?");

            if (string.IsNullOrEmpty(p.RolleBestaetigtAm))
                return Language.L("Für diesen Drucker sind {0} × {1} mm gemerkt, aber nie bestätigt worden. "
                    + "Liegt diese Rolle wirklich im Gerät?",
                    p.RolleBreite.ToString("0.#"), p.RolleHoehe.ToString("0.#"));

            // The tolerance is 1 mm: a 50.8 mm job on a 50 mm roll asks nothing, while a 52 mm job
            // asks.
            if (Math.Abs(hoehe - p.RolleHoehe) > 1)
                return Language.L("Dieser Auftrag ist {0} mm hoch, gemerkt sind aber {1} mm hohe Etiketten "
                    + "(bestätigt am {2}). Wurde die Rolle gewechselt?",
                    hoehe.ToString("0.#"), p.RolleHoehe.ToString("0.#"), Tag(p.RolleBestaetigtAm));
            return null;
        }

        // Ist die erste Angabe die neuere? Fehlt die erste, ist sie es nicht; fehlt die
        // zweite, ist sie es.
        private static bool Juenger(string a, string b)
        {
            // A missing or unparseable first date is never newer, so a failure cannot be cleared
            // without a confirmation date. Values without a zone are taken as local time by
            // ToUniversalTime.
            DateTime da;
            if (string.IsNullOrEmpty(a)
                || !DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out da))
                return false;
            DateTime db;
            if (string.IsNullOrEmpty(b)
                || !DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out db))
                return true;
            return da.ToUniversalTime() > db.ToUniversalTime();
        }

        /// <summary>
        /// Empty input gives an empty string. Text that cannot be parsed is returned unchanged.
        /// Anything else is shown in local time in Language.DatumFormat.
        /// </summary>
        public static string Tag(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            DateTime d;
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return iso;
            return d.ToLocalTime().ToString(Language.DatumFormat);
        }

        // Hinweise, wenn das Etikett nicht zur eingelegten Rolle oder zur Medienart passt.
        public static List<string> Hinweise(
            PrinterProfile p, double breite, double hoehe, bool serie, double wirklicheSeite = -1)
        {
            // Never returns null. The else-if chain adds at most one height notice, then possibly
            // a width notice and one media notice.
            var hinweise = new List<string>();
            if (p == null) return hinweise;

            double teilung = p.Teilung();
            if (p.RolleHoehe > 0)
            {
                // Example with a 50 mm roll and a 3 mm gap (pitch 53): a 54 mm label exceeds 53.5
                // and gets the first notice. A 51.5 mm label gets the second, and a 48.9 mm label
                // gets the third. With no gap the first branch is skipped.
                if (p.RolleLuecke > 0 && hoehe > teilung + 0.5)
                    hinweise.Add(Language.L("Das Etikett ist höher als die ganze Teilung der Rolle "
                        + "({0} mm gegen {1} mm Etikett plus {2} mm Lücke). Der Druck zieht damit über die Lücke "
                        + "auf das nächste Etikett, und dazwischen bleibt eines leer.",
                        hoehe.ToString("0.#"), p.RolleHoehe.ToString("0.#"), p.RolleLuecke.ToString("0.#")));
                else if (hoehe > p.RolleHoehe + 1)
                    hinweise.Add(Language.L("Das Etikett ist höher als die Etiketten auf der eingelegten Rolle "
                        + "({0} mm gegen {1} mm). Der untere Rand des Drucks landet dann auf der Lücke.",
                        hoehe.ToString("0.#"), p.RolleHoehe.ToString("0.#")));
                else if (hoehe < p.RolleHoehe - 1)
                    hinweise.Add(Language.L("Das Etikett ist niedriger als die Etiketten auf der eingelegten Rolle "
                        + "({0} mm gegen {1} mm). Oben und unten bleibt dann ein Streifen frei.",
                        hoehe.ToString("0.#"), p.RolleHoehe.ToString("0.#")));

                // Width allows 0.6 mm of overhang before warning.
                if (p.RolleBreite > 0 && breite > p.RolleBreite + 0.6)
                    hinweise.Add(Language.L("Das Etikett ist breiter als die eingelegte Rolle "
                        + "({0} mm gegen {1} mm). Was über den Rand ragt, wird nicht gedruckt.",
                        breite.ToString("0.#"), p.RolleBreite.ToString("0.#")));
            }

            if (p.Medienart == 2)
            {
                // Endlosmaterial: das Gerät schiebt genau die Seitenhöhe vor, die mit dem
                // Auftrag mitkommt.
                if (p.RolleHoehe <= 0)
                    hinweise.Add(Language.L("Für diesen Drucker steht „Endlosmaterial“. Dann sucht er keine Lücke, "
                        + "sondern schiebt genau die eingestellte Höhe vor – und ohne gemessene Rolle kann das "
                        + "Programm nicht nachrechnen, ob das zur Teilung passt. Trage auf der Seite „Drucker“ "
                        + "Etikettenhöhe und Lücke ein."));
                else
                {
                    // mitSeitenhoehe repeats the rule in Seitenhoehe. wirklicheSeite defaults to
                    // -1, meaning the real page height is unknown. Any value of 0 or more replaces
                    // the pitch. Example: pitch 53, label 50, and a job actually sent at 50 gives
                    // geschoben 0 while mitSeitenhoehe is 53, so the second notice appears.
                    double mitSeitenhoehe = teilung > hoehe + 0.05 ? teilung : 0;
                    // Ist bekannt, was wirklich im Auftrag steht, zählt das; sonst die Teilung.
                    double geschoben = wirklicheSeite < 0
                        ? mitSeitenhoehe
                        : (wirklicheSeite > hoehe + 0.05 ? wirklicheSeite : 0);
                    if (geschoben > 0)
                        hinweise.Add(Language.L("Endlosmaterial: Der Auftrag geht mit {0} mm Seitenhöhe an den Drucker "
                            + "(Teilung der Rolle), damit der Vorschub je Etikett stimmt. Der Druck selbst bleibt "
                            + "{1} mm hoch.", geschoben.ToString("0.#"), hoehe.ToString("0.#")));
                    else if (mitSeitenhoehe > 0)
                        hinweise.Add(Language.L("Endlosmaterial: Die Teilung von {0} mm lässt sich bei diesem Drucker "
                            + "nicht als Seitenhöhe schicken. Gedruckt wird mit der Etikettenhöhe, und damit "
                            + "wandert der Druck je Etikett um die Lücke weiter. Stelle die Medienart am Gerät "
                            + "auf Etiketten mit Lücken und kalibriere es auf diese Rolle.",
                            mitSeitenhoehe.ToString("0.#")));
                }
            }
            else if (p.Medienart == 0)
            {
                // Unset media type only matters for series printing on a roll with a stored gap.
                if (serie && p.RolleHoehe > 0 && p.RolleLuecke > 0)
                    hinweise.Add(Language.L("Für diesen Drucker ist noch nicht gesagt, ob Etiketten mit Lücken oder "
                        + "Endlosmaterial eingelegt sind. Bleibt in einer Serie zwischendurch ein Etikett leer, "
                        + "ist das die erste Frage – sie steht auf der Seite „Drucker“."));
            }
            return hinweise;
        }
    }
    /// <summary>
    /// Deserializes any type with the length limit raised to int.MaxValue. A new serializer is
    /// built on every call.
    /// </summary>
    public static class Json
    {
        // JavaScriptSerializer liest sonst nur bis 2 MB eines Texts.
        public const int Grenze = int.MaxValue;

        public static T Lesen<T>(string text)
        {
            var s = new JavaScriptSerializer();
            s.MaxJsonLength = Grenze;
            return s.Deserialize<T>(text);
        }
    }
    // Was in der Bibliothek steht.
    public class LabelItemFuerBibliothek
    {
        /// <summary>
        /// Full path of the library copy, set by Merken with GetFullPath. Every lookup compares it
        /// ignoring case.
        /// </summary>
        public string Pfad { get; set; }
        public string Vorschau { get; set; }  // Dateiname des Bildes im Bibliotheksordner
        // Fingerabdruck des Dokuments ohne Name – daran erkennt die Bibliothek, dass eine
        // Vorlage schon einmal da ist. Der Dateiname tut das ausdrücklich nicht:
        // „etikett-sammler-vorlage (2)“ ist so ein Fall.
        public string Merkmal { get; set; }

        // Wann der Eintrag zuletzt geöffnet worden ist.
        public string Angesehen { get; set; }

        // Beliebige Schublade. Nichts wird aus einem Ordner geraten.
        public string Gruppe { get; set; }

        // Ein angehefteter Eintrag bleibt mit seiner Vorschau; beim Überlaufen fällt der
        // hinterste nicht angeheftete ab.
        public bool Angeheftet { get; set; }
    }

    public static class Bibliothek
    {
        /// <summary>
        /// Maximum entry count that Merken trims to with Begrenzen.
        /// </summary>
        public const int Grenze = 1000;
        /// <summary>
        /// Number of entries dropped by the most recent Merken, overwritten on every call.
        /// </summary>
        public static int Verdraengt;
        // Der Bibliotheksordner neben den eigenen Einstellungen.
        public static Func<string> Ordner = () =>
        {
            string ordner = Path.Combine(Store.Folder, "Bibliothek");
            Directory.CreateDirectory(ordner);
            return ordner;
        };

        /// <summary>
        /// Two documents that differ only in Name give the same 64-character lowercase hex SHA-256
        /// value. Name is cleared on the round-tripped object, and the hash is taken over its
        /// encoding.
        /// </summary>
        public static string Fingerabdruck(LabelDocument d)
        {
            // Über den Hin-und-zurück-Weg geht kein Feld verloren, das ein Element nicht
            // kennt. Der Name fällt weg, damit dieselbe Vorlage unter
            // anderem Namen liegend nicht zweimal eingetragen wird.
            LabelDocument o = Store.Decode(Store.Encode(d));
            o.Name = "";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Store.Encode(o)));
                var s = new StringBuilder();
                foreach (byte b in h) s.Append(b.ToString("x2"));
                return s.ToString();
            }
        }

        /// <summary>
        /// Never returns null: a missing index gives an empty list, and so do a read error or a
        /// parse error, unless zumSpeichern is set: then they are thrown, so that a caller that
        /// saves the list cannot overwrite an index it could not read. Entries whose file no
        /// longer exists are filtered out, and since callers save the list they got here, those
        /// entries vanish at the next write.
        /// </summary>
        public static List<LabelItemFuerBibliothek> Liste(bool zumSpeichern = false)
        {
            string ziel = Path.Combine(Ordner(), "bibliothek.json");
            try
            {
                if (!File.Exists(ziel))
                    return new List<LabelItemFuerBibliothek>();
                var s = new JavaScriptSerializer();
                s.MaxJsonLength = int.MaxValue;
                var liste = s.Deserialize<List<LabelItemFuerBibliothek>>(
                    File.ReadAllText(ziel));
                var zurueck = new List<LabelItemFuerBibliothek>();
                if (liste != null)
                    foreach (LabelItemFuerBibliothek e in liste)
                        if (e != null && !string.IsNullOrEmpty(e.Pfad) && File.Exists(e.Pfad))
                            zurueck.Add(e);
                return zurueck;
            }
            catch when (!zumSpeichern)
            {
                return new List<LabelItemFuerBibliothek>();
            }
        }

        // Was am Namen Pfade und Zeichenketten oder ein anderes Betriebssystem durcheinanderbringt.
        public static string SichereDateiName(string name)
        {
            // Example: " a/b:c. " is trimmed and loses / and :, which gives "abc.". The trailing
            // dot is then dropped, leaving "abc". A device name such as "CON.txt" and an empty
            // result both give "Etikett". Longer names are cut to 80 characters.
            var gut = new StringBuilder();
            string zeitweise = (name ?? "").Trim();
            for (int i = 0; i < zeitweise.Length; i++)
            {
                char c = zeitweise[i];
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"'
                    || c == '<' || c == '>' || c == '|' || c < 32 || c == 127) continue;
                gut.Append(c);
            }
            string n = gut.ToString().Trim().TrimEnd('.');
            // Geräte und reservierte Namen lassen sich nicht als Datei schreiben.
            if (Geraetename(n)) return "Etikett";
            if (n.Length == 0) return "Etikett";
            return n.Length > 80 ? n.Substring(0, 80) : n;
        }

        // Auch mit Endung zählen die Namen als Windows-Geräte.
        public static bool Geraetename(string name)
        {
            // Only the part before the first dot counts, so "com3.backup" is a device name. COM
            // and LPT match only with digits 1 to 9, so "COM0" is not one.
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.Trim().TrimEnd('.');
            int punkt = n.IndexOf('.');
            if (punkt >= 0) n = n.Substring(0, punkt);
            foreach (string v in new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" })
                if (string.Equals(n, v, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string v in new[] { "COM", "LPT" })
                for (char z = '1'; z <= '9'; z++)
                    if (string.Equals(n, v + z, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Der Eintrag zeigt auf eine Kopie im Bibliotheksordner: wird die Datei draußen
        // geändert oder verschoben, ändert sich hier nichts, und umgekehrt.
        public static LabelItemFuerBibliothek Merken(LabelDocument d, string dateiPfad, BitmapSource vorschau)
        {
            if (d == null || string.IsNullOrEmpty(dateiPfad))
                throw new Exception("Keine Vorlage zum Merken.");

            string ordner = Ordner();
            // A .ralvenex file already in the library folder is used where it is. Any other file
            // is copied in, and the folders are compared as full paths ignoring case.
            bool schonDrin = dateiPfad.EndsWith(".ralvenex", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFullPath(Path.GetDirectoryName(dateiPfad)),
                    Path.GetFullPath(ordner), StringComparison.OrdinalIgnoreCase);
            if (!schonDrin)
            {
                string basis = SichereDateiName(Path.GetFileNameWithoutExtension(dateiPfad));
                string kopie = Path.Combine(ordner, basis + ".ralvenex");
                // If "Rechnung.ralvenex" exists, the copy becomes "Rechnung (2).ralvenex", then
                // "(3)" and so on.
                int nummer = 2;
                while (File.Exists(kopie))
                    kopie = Path.Combine(ordner, basis + " (" + nummer++ + ").ralvenex");
                File.Copy(dateiPfad, kopie);
                dateiPfad = kopie;
            }

            // The index is read after copying. The group and pin of an earlier entry for the same
            // path carry over, while the viewed time is reset to now.
            var liste = Liste(true);
            string voll = Path.GetFullPath(dateiPfad);
            LabelItemFuerBibliothek alt = liste.FirstOrDefault(x => x != null
                && string.Equals(x.Pfad, voll, StringComparison.OrdinalIgnoreCase));
            var eintrag = new LabelItemFuerBibliothek
            {
                Pfad = voll,
                Merkmal = Fingerabdruck(d),
                Angesehen = DateTime.UtcNow.ToString("o"),
                Gruppe = alt == null ? null : alt.Gruppe,
                Angeheftet = alt != null && alt.Angeheftet
            };

            // The preview PNG is named after the copy and overwrites a file of that name in the
            // library folder.
            if (vorschau != null)
            {
                string bild = Path.GetFileNameWithoutExtension(dateiPfad) + ".png";
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(vorschau));
                using (FileStream f = File.Create(Path.Combine(ordner, bild)))
                    png.Save(f);
                eintrag.Vorschau = bild;
            }

            // The new entry replaces any entry with the same path and moves to the front.
            liste.RemoveAll(x => string.Equals(x.Pfad, eintrag.Pfad, StringComparison.OrdinalIgnoreCase));
            liste.Insert(0, eintrag);
            // Doppelte Pfade: der weiter hinten stehende fällt weg.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                // Each entry is compared with all earlier ones. Because i runs from the end,
                // removing index i never shifts an index still to be visited.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (liste[i] != null && liste[j] != null
                        && string.Equals(liste[i].Pfad, liste[j].Pfad, StringComparison.OrdinalIgnoreCase))
                    {
                        liste.RemoveAt(i);
                        break;
                    }
                }
            }
            Verdraengt = Begrenzen(liste, Grenze);
            Store.Save(Path.Combine(ordner, "bibliothek.json"), Store.Encode(liste));
            return eintrag;
        }

        /// <summary>
        /// Removes every entry with that path, ignoring case, and deletes its preview image. A
        /// failed delete is ignored, and the template copy itself stays in the folder.
        /// </summary>
        public static void Vergessen(LabelItemFuerBibliothek eintrag)
        {
            var liste = Liste(true);
            liste.RemoveAll(x => string.Equals(x.Pfad, eintrag.Pfad, StringComparison.OrdinalIgnoreCase));
            Store.Save(Path.Combine(Ordner(), "bibliothek.json"), Store.Encode(liste));
            if (!string.IsNullOrEmpty(eintrag.Vorschau))
                try { File.Delete(Path.Combine(Ordner(), eintrag.Vorschau)); }
                catch { }
        }

        // Wirft einen Eintrag weg, der nicht angeheftet ist, bis die Liste kleiner ist –
        // von hinten, also vom Ältesten. Besser ein alter Eintrag als der, den man gerade
        // gemerkt hat. Gibt die Zahl der weggeworfenen Einträge zurück.
        internal static int Begrenzen(List<LabelItemFuerBibliothek> liste, int grenze)
        {
            // Example: with 1002 entries and a limit of 1000, the last two are dropped if
            // unpinned. Pinned ones are passed over and older unpinned entries further up go
            // instead. If every entry is pinned, the loop ends with the list still over the limit.
            int weg = 0;
            for (int i = liste.Count - 1; i >= 0 && liste.Count > grenze; i--)
            {
                if (liste[i] == null || !liste[i].Angeheftet)
                {
                    liste.RemoveAt(i);
                    weg++;
                }
            }
            return weg;
        }

        // Der Eintrag, der zu dieser Vorlage gehört, falls es einen gibt.
        public static string Doppelganger(List<LabelItemFuerBibliothek> liste, string merkmal)
        {
            // Returns the path of the first entry whose fingerprint matches, ignoring case, or
            // null when none matches or the fingerprint is empty.
            if (string.IsNullOrEmpty(merkmal)) return null;
            foreach (LabelItemFuerBibliothek e in liste)
                if (string.Equals(e.Merkmal, merkmal, StringComparison.OrdinalIgnoreCase)) return e.Pfad;
            return null;
        }

        // Leere, Steuerzeichen und zu lange Angaben fallen weg.
        public static string SaubereSchublade(string name)
        {
            // Example: "  Versand\t2  " becomes "Versand2". The result is cut to 24 characters and
            // trimmed again. It may end up empty, and Gruppen then ignores it.
            var s = new StringBuilder();
            string n = (name ?? "").Trim();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (char.IsControl(c)) continue;
                s.Append(c);
            }
            string z = s.ToString().Trim();
            return z.Length > 24 ? z.Substring(0, 24).Trim() : z;
        }
        /// <summary>
        /// Loads the index, finds the entry by path ignoring case, applies the change and saves.
        /// Returns false for an empty path, an unknown entry or a failed save. A failed read also
        /// yields false, because Liste then returns an empty list.
        /// </summary>
        private static bool Aendern(string pfad, Action<LabelItemFuerBibliothek> tun)
        {
            if (string.IsNullOrEmpty(pfad)) return false;
            var liste = Liste();
            LabelItemFuerBibliothek e = liste.FirstOrDefault(x => x != null
                && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
            if (e == null) return false;
            tun(e);
            try { Store.Save(Path.Combine(Ordner(), "bibliothek.json"), Store.Encode(liste)); }
            catch { return false; }
            return true;
        }

        public static bool Anheften(string pfad, bool an)
        {
            return Aendern(pfad, e => e.Angeheftet = an);
        }

        public static bool GruppeSetzen(string pfad, string gruppe)
        {
            string sauber = SaubereSchublade(gruppe);
            return Aendern(pfad, e => e.Gruppe = sauber);
        }

        // Ein Holen aus der Bibliothek gilt als Arbeit an dieser Vorlage.
        public static bool Verwenden(string pfad)
        {
            // Updates only the timestamp; the entry keeps its place in the order.
            return Aendern(pfad, e => e.Angesehen = DateTime.UtcNow.ToString("o"));
        }

        // Die Schubladen, die schon benutzt sind, alphabetisch.
        public static List<string> Gruppen()
        {
            // Keeps the first spelling of each name, treating names that differ only in case as
            // the same. The result is sorted with the current culture.
            var alle = new List<string>();
            foreach (LabelItemFuerBibliothek e in Liste())
            {
                if (e == null) continue;
                string n = (e.Gruppe ?? "").Trim();
                if (n.Length == 0) continue;
                if (!alle.Contains(n, StringComparer.CurrentCultureIgnoreCase)) alle.Add(n);
            }
            alle.Sort(StringComparer.CurrentCultureIgnoreCase);
            return alle;
        }
    }

}
