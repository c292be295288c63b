/*
 * Records each label print job as one entry in a JSON list under Store.Folder and renders those
 * entries as a German text report for support. Anhaengen stores an entry and returns its id;
 * Bewerten later uses that id to attach the user's verdict to the same entry. Bericht reads the
 * list newest first and appends the tail of a separate plain-text error log written by Fehlerlog.
 * PaperChoice builds display texts for paper-size choices. File errors are swallowed throughout
 * and yield empty lists, empty strings or skipped writes.
 */
namespace RalveNex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Web.Script.Serialization;

    // Protokoll der letzten Drucke.

    public static class PrintLog
    {
        /// <summary>
        /// Maximum number of entries kept; Schreiben drops the oldest entries beyond it.
        /// </summary>
        public const int Grenze = 200;

        static string Pfad()
        {
            return Path.Combine(Store.Folder, "druck-protokoll.json");
        }

        /// <summary>
        /// Returns an empty list when the file is missing, deserializes to null or fails to read. A
        /// damaged file therefore reads as empty, and the next Anhaengen rewrites it holding only
        /// the new entry.
        /// </summary>
        public static List<Druckeintrag> Liste()
        {
            try
            {
                string p = Pfad();
                if (!File.Exists(p)) return new List<Druckeintrag>();
                // MaxJsonLength is raised because the serializer otherwise rejects long JSON, and
                // a rejected read would look like an empty log.
                List<Druckeintrag> alle = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.Deserialize<List<Druckeintrag>>(File.ReadAllText(p));
                return alle ?? new List<Druckeintrag>();
            }
            catch { return new List<Druckeintrag>(); }
        }

        /// <summary>
        /// Removes from index 0, the oldest entry, so the newest Grenze entries survive; with 201
        /// entries, one is removed.
        /// </summary>
        static void Schreiben(List<Druckeintrag> alle)
        {
            try
            {
                while (alle.Count > Grenze) alle.RemoveAt(0);
                Store.Save(Pfad(), Store.Encode(alle));
            }
            catch { }
        }

        /// <summary>
        /// Returns the entry's Kennung for a later Bewerten call, or "" for null input or failure.
        /// Schreiben swallows its own errors, so an id can be returned even when nothing was saved.
        /// </summary>
        public static string Anhaengen(Druckeintrag eintrag)
        {
            if (eintrag == null) return "";
            try
            {
                if (string.IsNullOrEmpty(eintrag.Kennung))
                    eintrag.Kennung = Guid.NewGuid().ToString("N").Substring(0, 8);
                if (string.IsNullOrEmpty(eintrag.Zeit))
                    eintrag.Zeit = DateTime.UtcNow.ToString("o");
                List<Druckeintrag> alle = Liste();
                alle.Add(eintrag);
                Schreiben(alle);
                return eintrag.Kennung;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Unknown or empty ids are ignored silently. Bewertung has three states: null means not
        /// asked or not answered.
        /// </summary>
        public static void Bewerten(string kennung, bool gut)
        {
            if (string.IsNullOrEmpty(kennung)) return;
            try
            {
                List<Druckeintrag> alle = Liste();
                // LastOrDefault means that when ids are duplicated, only the newest matching entry
                // is rated.
                Druckeintrag e = alle.LastOrDefault(delegate(Druckeintrag x)
                {
                    return x != null && x.Kennung == kennung;
                });
                if (e == null) return;
                e.Bewertung = gut;
                Schreiben(alle);
            }
            catch { }
        }

        static string Zeitpunkt(string iso)
        {
            try
            {
                DateTime t;
                // RoundtripKind keeps the UTC kind parsed from the "o" text, so ToLocalTime shifts
                // it correctly. Text that cannot be parsed is shown unchanged.
                if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out t)) return iso ?? "";
                return t.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);
            }
            catch { return iso ?? ""; }
        }

        static string Masse(double breite, double hoehe)
        {
            // For example, 100 and 62.5 give "100 x 62.5 mm".
            return breite.ToString("0.##") + " x " + hoehe.ToString("0.##") + " mm";
        }

        static string Vorschubwort(int modus)
        {
            switch (modus)
            {
                case 0:
                    return "kein Vorschub";
                case 1:
                    return "Abriss";
                case 2:
                    return "Abschaelen";
                case 3:
                    return "Schneiden";
                default:
                    // Unmapped modes still show their number, so odd driver values remain visible
                    // in the report.
                    return "unbekannt (" + modus + ")";
            }
        }

        public static string Bericht()
        {
            // Liste never returns null, so Count and the loop need no null guard for the list
            // itself.
            List<Druckeintrag> alle = Liste();
            StringBuilder s = new StringBuilder();
            s.AppendLine("1.ralveNex Studio - Druck-Diagnose");
            s.AppendLine("Fassung: " + Updater.CurrentText);
            s.AppendLine("Erstellt: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture));
            s.AppendLine("Aufträge im Protokoll: " + alle.Count);
            s.AppendLine();
            // With no entries, a hint and the error section are returned early.
            if (alle.Count == 0)
            {
                s.AppendLine("Es wurde mit dieser Fassung noch kein Auftrag gedruckt.");
                s.AppendLine("Drucke einmal, dann steht hier, was der Treiber daraus gemacht hat.");
                s.Append(Fehlerabschnitt());
                return s.ToString();
            }
            // The explicit type argument selects LINQ's Enumerable.Reverse, which yields entries
            // newest first without reordering the list.
            foreach (Druckeintrag e in alle.Reverse<Druckeintrag>())
            {
                if (e == null) continue;
                s.AppendLine("----------------------------------------");
                s.AppendLine(Zeitpunkt(e.Zeit) + "   Auftrag " + e.Kennung);
                s.AppendLine("  Drucker:      " + e.Drucker);
                s.AppendLine("  Treiber:      " + e.Treiber + "   Anschluss: " + e.Anschluss);
                s.AppendLine("  Etiketten:    " + e.Anzahl + (e.Anzahl > 1 ? " (Serie)" : " (einzeln)"));
                // No driver block and no printed area together mark a job that failed before the
                // driver was queried. Only the request and the result are shown for it.
                if (e.PrivatLaenge == 0 && e.DruckflaecheBreiteMm == 0)
                {
                    s.AppendLine("  Angefordert:  " + Masse(e.BreiteMm, e.HoeheMm));
                    s.AppendLine("  Der Auftrag scheiterte, bevor der Treiber überhaupt gefragt werden konnte.");
                    s.AppendLine("  Ergebnis:     " + e.Ergebnis);
                    continue;
                }
                s.AppendLine("  Angefordert:  " + Masse(e.BreiteMm, e.HoeheMm) +
                    (e.AusTreiberliste ? "   aus der Treiberliste" : "   eigene Größe"));
                // The 0.05 mm tolerance prevents rounding noise from being reported as a pitch.
                // For example, a 50 mm label on a 53 mm page shows "53 mm".
                if (e.SeitenHoeheMm > e.HoeheMm + 0.05)
                    s.AppendLine("  Seitenhöhe:   " + e.SeitenHoeheMm.ToString("0.#") +
                        " mm (Teilung; Etikett sitzt oben, Lücke bleibt weiß)");
                s.AppendLine("  Treibervorgabe: " + Masse(e.TreiberBreiteMm, e.TreiberHoeheMm) +
                    "   Formular \"" + e.Formularname + "\" (Kennung " + e.PapierKennung + ")" +
                    (e.AusTreiberliste ? "" : "   (bei eigener Größe nur die gespeicherte Vorgabe des Treibers)"));
                s.AppendLine("  Gedruckte Seite: " + Masse(e.DruckflaecheBreiteMm, e.DruckflaecheHoeheMm) +
                    "   bei " + e.Dpi + " dpi");
                s.AppendLine("  Druckart:     " + NativePrint.DruckartWort(e.Druckart));
                if (!string.IsNullOrEmpty(e.TreiberVorlage))
                    s.AppendLine("  Aus BarTender: " + e.TreiberVorlage);
                s.AppendLine("  Größe bestätigt: " + (e.GroesseBestaetigt ? "ja" : "nein"));
                if (e.OffsetX != 0 || e.OffsetY != 0)
                    s.AppendLine("  Feinjustierung: X " + e.OffsetX.ToString("0.##") + " mm, Y "
                        + e.OffsetY.ToString("0.##") + " mm");
                s.AppendLine("  Treiberblock: ab " + e.PrivatAb + ", " + e.PrivatLaenge + " Bytes");
                // A negative offset means no feed-mode signature was found in the driver block, so
                // no before/after modes exist to show.
                if (e.VorschubOffset < 0)
                    s.AppendLine("  Vorschub:     keine MDPX-Signatur - dieser Treiber lässt sich nicht umstellen.");
                else
                {
                    s.AppendLine("  Vorschub:     " + Vorschubwort(e.VorschubVorher) +
                        " (Signatur bei " + e.VorschubOffset + ")" +
                        (e.VorschubUmgestellt
                            ? " -> " + Vorschubwort(e.VorschubNachher)
                            : " - unverändert gesendet"));
                    // VorschubBleibt is nullable: false prints a finding, true prints a
                    // confirmation, and null, meaning not checked, prints nothing.
                    if (e.VorschubBleibt == false)
                        s.AppendLine("                BEFUND: der Treiber setzt die Umstellung zurück - sie wirkt nicht.");
                    else if (e.VorschubBleibt == true)
                        s.AppendLine("                Der Treiber übernimmt die Umstellung.");
                }
                if (!string.IsNullOrEmpty(e.Warteschlange))
                    s.AppendLine("  Warteschlange: " + e.Warteschlange);
                s.AppendLine("  Ergebnis:     " + e.Ergebnis);
                s.AppendLine("  Kunde sagt:   " +
                    (e.Bewertung == null ? "nicht gefragt / nicht beantwortet" :
                     (e.Bewertung == true ? "alle Etiketten bedruckt" : "es kamen leere Etiketten heraus")));
            }
            s.AppendLine("----------------------------------------");
            s.Append(Fehlerabschnitt());
            return s.ToString();
        }

        /// <summary>
        /// Appends the last 40 lines of the error log under a heading, or nothing when the log is
        /// empty or unreadable.
        /// </summary>
        static string Fehlerabschnitt()
        {
            string f = Fehlerlog.Letzte(40);
            if (f.Length == 0) return "";
            StringBuilder s = new StringBuilder();
            s.AppendLine();
            s.AppendLine("Unerwartete Fehler (die letzten Einträge):");
            s.AppendLine(f);
            return s.ToString();
        }
    }

    public static class Fehlerlog
    {
        public const int MaxBytes = 262144;

        static string Pfad()
        {
            return Path.Combine(Store.Folder, "fehler-protokoll.txt");
        }

        /// <summary>
        /// Returns true for any non-null exception except one whose exact type is System.Exception;
        /// subclasses still count.
        /// </summary>
        public static bool Unerwartet(Exception ex)
        {
            return ex != null && ex.GetType() != typeof(Exception);
        }

        public static void Melde(string wo, Exception ex)
        {
            // Only exceptions that Unerwartet accepts are written; plain Exception instances and
            // null are skipped.
            if (!Unerwartet(ex)) return;
            try
            {
                StringBuilder e = new StringBuilder();
                e.AppendLine("=== " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture)
                    + "   " + wo + "   Fassung " + Updater.CurrentText);
                e.AppendLine(ex.ToString());
                string p = Pfad();
                string alt = "";
                // A failed read of the old text is tolerated, and the new record is then written
                // alone.
                try { if (File.Exists(p)) alt = File.ReadAllText(p); }
                catch { }
                string n = alt + e.ToString();
                // Once the combined text exceeds MaxBytes characters, only its last MaxBytes/2
                // characters are kept, for example 131072 of 262150. The newest records survive,
                // though the first kept line may start mid-record.
                if (n.Length > MaxBytes) n = n.Substring(n.Length - MaxBytes / 2);
                File.WriteAllText(p, n, Encoding.UTF8);
            }
            catch { }
        }

        public static string Letzte(int zeilen)
        {
            try
            {
                string p = Pfad();
                if (!File.Exists(p)) return "";
                string[] z = File.ReadAllLines(p);
                // With 100 lines and zeilen 40, the first 60 lines are skipped; a shorter file is
                // returned whole.
                return string.Join(Environment.NewLine, z.Skip(Math.Max(0, z.Length - zeilen)));
            }
            catch { return ""; }
        }

        public static void Leeren()
        {
            // A delete failure leaves the log in place without any error being reported.
            try { File.Delete(Pfad()); }
            catch { }
        }
    }

    /// <summary>
    /// Display item for a paper-size list. Width and Height are printed in mm with one decimal
    /// place.
    /// </summary>
    public sealed class PaperChoice
    {
        public string Name;
        public double Width, Height;
        public bool   Eigen;
        // "Wie in BarTender" - die Größe steht in der geladenen Vorlage.
        public bool AusVorlage;

        public override string ToString()
        {
            string m = Width.ToString("0.#") + " × " + Height.ToString("0.#") + " mm";
            // Eigen is checked before AusVorlage, so an item with both flags set is labelled as
            // the label's own size.
            if (Eigen)       return Language.L("Wie im Etikett") + " · " + m;
            if (AusVorlage)  return Language.L("Wie in BarTender") + " · " + m;
            if (string.IsNullOrWhiteSpace(Name)) return m;
            // "USER" sagt niemandem etwas; die Abmessung genügt dann
            string n = Name.Trim();
            if (n.Equals("USER", StringComparison.OrdinalIgnoreCase)
                || n.Equals("Custom", StringComparison.OrdinalIgnoreCase))
                return m;
            // For example, Width 100, Height 50 and Name "Etikett A" give "100 × 50 mm · Etikett
            // A".
            return m + " · " + n;
        }
    }

    /// <summary>
    /// Carries a printer name, the Mode bytes and a size together; its Dispose releases nothing.
    /// </summary>
    public sealed class PreparedPrint : IDisposable
    {
        public byte[] Mode;
        public string Printer;
        public double Width, Height;

        public void Dispose() { }
    }
}
