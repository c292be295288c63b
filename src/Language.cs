/*
 * Switches the program's text language and number culture, then translates German keys when they
 * are used. Setzen normalises the language code, sets the thread culture, and builds a fresh table
 * from built-in pairs overlaid by a JSON file. It drops file entries whose placeholder numbers
 * differ from the German key, using Passt and Platzhalter. L and the count and millimetre helpers
 * read the shared static table and culture, so until Setzen runs they return the German key
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace RalveNex
{
    /// <summary>
    /// Sprachunterstützung mit Deutsch als Grundsprache.
    ///
    /// Für andere Sprachen gilt zuerst die eingebaute Tabelle. Danach überschreibt die Datei
    /// "lang/(sprache).json" einzelne Einträge, sofern sie vorhanden ist. Ein Eintrag, dessen Platzhalter
    /// (z. B. {0}) nicht mit denen der Grundsprache übereinstimmen, wird verworfen und bleibt unübersetzt.
    /// </summary>
    public static partial class Language
    {
        /// <summary>
        /// Setzen replaces the current code and table together at its end. Verworfen collects the
        /// keys of rejected file entries from the last non-German load.
        /// </summary>
        private static string aktuell = "de";
        private static Dictionary<string, string> tabelle = new Dictionary<string, string>();
        internal static List<string> Verworfen = new List<string>();

        public static string Current { get { return aktuell; } }

        /// <summary>
        /// Sprache setzen. baseDir = Ordner der EXE (dort liegt der Ordner lang).
        /// "de" → Deutsch (Grundsprache; keine Übersetzung nötig).
        /// Jede andere Sprache: zuerst die eingebaute Tabelle, danach überschreibt lang/(sprache).json
        /// (falls vorhanden) einzelne Einträge.
        /// </summary>
        public static void Setzen(string sprache, string baseDir)
        {
            if (sprache == null) sprache = "de";
            // Normalised so " EN " and "en" both select lang/en.json and compare correctly against
            // "de".
            sprache = sprache.Trim().ToLowerInvariant();
            KulturSetzen(sprache);
            // German gets an empty table, so L returns every key unchanged; Verworfen keeps the
            // list from any earlier load.
            if (sprache == "de") { aktuell = "de"; tabelle = new Dictionary<string, string>(); return; }

            var dict = new Dictionary<string, string>();
            foreach (var kv in Eingebaut())
            {
                // Indexer assignment lets a later entry replace an earlier one without throwing.
                dict[kv.Key] = kv.Value;
            }

            Verworfen = new List<string>();
            // A missing, unreadable or malformed file leaves dict with the built-in entries only,
            // because the catch lets Setzen go on to the assignment below.
            try
            {
                var path = Path.Combine(baseDir, "lang", sprache + ".json");
                if (File.Exists(path))
                {
                    var serializer = new JavaScriptSerializer();
                    var roh = File.ReadAllText(path);
                    var geladen = serializer.Deserialize<Dictionary<string, string>>(roh);
                    if (geladen != null)
                    {
                        foreach (var kv in geladen)
                        {
                            // Sprachdatei überschreibt nur, wenn Grundsprache und Übersetzung dieselben Platzhalter tragen.
                            if (!Passt(kv.Key, kv.Value))
                            {
                                // For example, key "{0} Etiketten" with value "labels" gives "0"
                                // against "", so it is rejected and L keeps returning the German
                                // text.
                                Verworfen.Add(kv.Key);
                                continue;
                            }
                            dict[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch
            {
            }

            // Assigned only after dict is complete, so L never sees a half-filled table.
            aktuell = sprache;
            tabelle = dict;
        }

        /// <summary>true, wenn der deutsche Text in der aktiven Tabelle vorhanden ist.</summary>
        internal static bool Hat(string deutsch) { return tabelle.ContainsKey(deutsch); }

        public static string L(string deutsch)
        {
            string v;
            // A missing key or a null value falls back to the German text.
            tabelle.TryGetValue(deutsch, out v);
            return v ?? deutsch;
        }
        /// <summary>Übersetzter Text mit Platzhaltern {0}, {1} …, formatiert nach der aktuellen Kultur.</summary>
        public static string L(string deutsch, params object[] werte)
        {
            string vorlage = L(deutsch);
            // A template that references a missing index, such as "{1}" with one value, throws.
            // The German template is then tried, and if that fails too the unformatted template is
            // returned.
            try { return string.Format(CultureInfo.CurrentCulture, vorlage, werte); }
            catch (FormatException)
            {
                // Übersetzung kaputt → lieber unübersetzt (aber korrekt nummeriert)
                try { return string.Format(CultureInfo.CurrentCulture, deutsch, werte); }
                catch (FormatException) { return vorlage; }
            }
        }

        /// <summary>CultureInfo für Zahlen/Datum/Währung passend zur gewählten Sprache setzen.</summary>
        private static void KulturSetzen(string sprache)
        {
            try
            {
                // Only "de" maps to de-AT and every other code uses en-US, both for this thread
                // and as the default for threads created later.
                var ci = CultureInfo.GetCultureInfo(sprache == "de" ? "de-AT" : "en-US");
                CultureInfo.DefaultThreadCurrentCulture = ci;
                Thread.CurrentThread.CurrentCulture = ci;
            }
            catch { }
        }

        /// <summary>"5 Etiketten"/"1 label".</summary>
        public static string Anzahl(int n) { return L(n == 1 ? "{0} Etikett" : "{0} Etiketten", n); }
        /// <summary>
        /// The singular is used only for exactly 1, so 0 and negative counts take the plural key.
        /// </summary>
        public static string Tage(int n) { return L(n == 1 ? "{0} Tag" : "{0} Tage", n); }
        /// <summary>
        /// At most one decimal with the culture's separator: 12.34 gives "12,3 mm" under de-AT and
        /// "12.3 mm" under en-US, and 5.0 gives "5 mm".
        /// </summary>
        public static string Mm(double wert) { return wert.ToString("0.#", CultureInfo.CurrentCulture).Replace(" ", "") + " mm"; }

        // -----------------------------------------------------------------
        // Platzhalterprüfung: eine Übersetzung passt nur, wenn sie dieselben
        // Platzhalter-Nummern wie der deutsche Text enthält.
        // -----------------------------------------------------------------
        internal static bool Passt(string deutsch, string uebersetzt)
        {
            // Compares sorted, distinct index lists as joined strings. "{1} von {0}" and "{0} of
            // {1} ({0})" both give "0,1" and pass, while dropping {1} gives "0" and fails.
            return string.Join(",", Platzhalter(deutsch)) == string.Join(",", Platzhalter(uebersetzt));
        }

        internal static List<int> Platzhalter(string text)
        {
            var ergebnis = new List<int>();
            if (text == null) return ergebnis;
            int n;
            // Only plain {n} counts, so {0:N2} is not matched, while the inner part of {{0}} still
            // is.
            foreach (Match m in Regex.Matches(text, @"\{(\d+)\}"))
            {
                if (int.TryParse(m.Groups[1].Value, out n) && !ergebnis.Contains(n))
                {
                    ergebnis.Add(n);
                }
            }
            ergebnis.Sort();
            return ergebnis;
        }

        /// <summary>
        /// Any code other than "de" counts as English here, so DatumFormat switches to the
        /// month-first pattern.
        /// </summary>
        public static bool IstEnglisch { get { return Current != "de"; } }
        /// <summary>Datumsformat passend zur gewählten Sprache.</summary>
        public static string DatumFormat { get { return IstEnglisch ? "MM/dd/yyyy" : "dd.MM.yyyy"; } }

        /// <summary>Eingebaute englische Übersetzung (Grundlage vor der Sprachdatei).</summary>
        internal static IEnumerable<KeyValuePair<string, string>> Eingebaut()
        {
            // Yields no pairs, so a non-German table holds only what the JSON file supplies.
            yield break;
        }
    }

}
