/*
 * Turns GS1 element strings into identifier/value pairs, then into the text placed in the code or
 * into a list of localized warnings. The input can be written with identifiers in parentheses, or
 * as raw digits with GS separators. Zerlegen drives both paths: it asks KennungsLaenge how many
 * digits an unbracketed identifier has, and asks the Kennungen table for that identifier's length
 * rule, which decides where each value ends. MitTrennern and FuerCode rebuild the code text from
 * those pairs, while Pruefen checks each pair against its rule, dates, check digits and
 * repetition. The rule table is built once when the class is first used and is only read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveNex {
    /// <summary>Prueft und bereinigt GS1-Application-Identifier (KI) fuer den Datamatrix-Code.</summary>
    public static class Gs1 {
        // Laenge einer Kennung (KI) ab der Position: zwei, drei oder vier Ziffern; 0, wenn unbekannt.
        internal static int KennungsLaenge(string text, int ab) {
            // With fewer than two digits at the start position no identifier can be read, so 0 is
            // returned.
            if (text == null || ab < 0 || ab + 2 > text.Length || !char.IsDigit(text[ab]) || !char.IsDigit(text[ab + 1])) return 0;
            // The first two digits alone select the identifier length: for example "3103" gives
            // 31, which falls in the 31 to 36 range and yields 4. Prefixes not covered below, such
            // as 26 to 29 or 44 to 69, give 0.
            int zwo = (text[ab] - '0') * 10 + (text[ab + 1] - '0');
            if (zwo <= 22) return 2;
            if (zwo <= 25) return 3;
            if (zwo == 30 || zwo == 37) return 2;
            if (zwo >= 31 && zwo <= 36 || zwo == 39) return 4;
            if (zwo >= 40 && zwo <= 42) return 3;
            if (zwo == 43) return 4;
            if (zwo == 70 || zwo == 72) return 4;
            if (zwo == 71) return 3;
            if (zwo >= 80 && zwo <= 82) return 4;
            if (zwo >= 90) return 2;
            return 0;
        }

        /// <summary>Rohtext ohne Klammern und Leerzeichen.</summary>
        public static string Inhalt(string eingabe) {
            if (eingabe == null) return "";
            StringBuilder sb = new StringBuilder();
            // Spaces are dropped along with brackets anywhere in the text, so "(01) 123" becomes
            // "01123".
            foreach (char zeichen in eingabe)
                if (zeichen != '(' && zeichen != ')' && zeichen != ' ') sb.Append(zeichen);
            return sb.ToString();
        }

        /// <summary>Setzt die echten GS1-Trennzeichen (FNC1 = GS, ASCII 29) zwischen die Kennungen.</summary>
        public static string MitTrennern(string roh) {
            // Text without parentheses is returned unchanged, whether or not it already holds
            // separators.
            if (roh == null || roh.IndexOf('(') < 0) return roh;
            var teile = Zerlegen(roh);
            if (teile == null || teile.Count == 0) return roh;
            // erwartet counts the characters the pairs account for. If it differs from the input
            // without brackets, Zerlegen trimmed spaces somewhere, and the input is returned as is
            // so that FuerCode falls back to Inhalt.
            int erwartet = 0;
            foreach (var t in teile) erwartet += t.Key.Length + t.Value.Length;
            StringBuilder bereinigt = new StringBuilder();
            foreach (char zeichen in roh) if (zeichen != '(' && zeichen != ')') bereinigt.Append(zeichen);
            if (erwartet != bereinigt.Length) return roh;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < teile.Count; i++) {
                // A separator goes only between pairs, never before the first or after the last,
                // so "(01)…(10)ABC" becomes "01…", GS, "10ABC".
                if (i > 0) sb.Append('\u001d');
                sb.Append(teile[i].Key).Append(teile[i].Value);
            }
            return sb.ToString();
        }

        /// <summary>Text fuer den Code: mit Trennzeichen, wenn gueltig zerlegt, sonst Klammern weg.</summary>
        public static string FuerCode(string eingabe) {
            if (eingabe == null) return "";
            string mitTr = MitTrennern(eingabe);
            // A result that still contains '(' means MitTrennern gave up, so only brackets and
            // spaces are stripped; unbracketed input passes through unchanged.
            return (mitTr == null || mitTr.IndexOf('(') >= 0) ? Inhalt(eingabe) : mitTr;
        }

        // GTIN/GLN-Pruefziffer mit der 3-1-Regel.
        public static bool Pruefziffer(string zahlen) {
            // Null input throws here; fewer than two characters or any non-digit yields false.
            if (zahlen.Length < 2 || !zahlen.All(char.IsDigit)) return false;
            int summe = 0; bool drei = false;
            // Weights run from the rightmost digit: the check digit counts once, its left
            // neighbour three times, and so on alternately. For "17" the sum is 7·1 + 1·3 = 10, so
            // the check passes.
            for (int i = zahlen.Length - 1; i >= 0; i--) {
                int ziffer = zahlen[i] - '0';
                summe += ziffer * (drei ? 3 : 1);
                drei = !drei;
            }
            return summe % 10 == 0;
        }

        // Baut Paare aus (Kennung, Wert). Null bei einem Fehler (Klammer ohne Kennung, unbekannte
        // Kennung, Wert ohne Kennung).
        public static List<KeyValuePair<string, string>> Zerlegen(string eingabe) {
            var paare = new List<KeyValuePair<string, string>>();
            // Empty or whitespace-only input gives an empty list rather than null, which callers
            // treat as nothing to split.
            if (string.IsNullOrWhiteSpace(eingabe)) return paare;
            string text = eingabe.Trim();
            // One '(' anywhere switches the whole text to bracket mode, so mixed notations fail at
            // the first pair not opened by '('.
            bool klammern = text.Contains("(");

            int i = 0;
            while (i < text.Length) {
                string kennung = null;
                if (klammern) {
                    if (text[i] != '(') return null;
                    int zu = text.IndexOf(')', i + 1);
                    if (zu < 0) return null;
                    // Spaces inside the brackets are trimmed, so "( 01 )" still finds identifier
                    // 01.
                    kennung = text.Substring(i + 1, zu - i - 1).Trim();
                    i = zu + 1;
                } else {
                    while (i < text.Length && (text[i] == '\u001d' || text[i] == '\u001e')) i++;
                    if (i >= text.Length) break;
                    if (!char.IsDigit(text[i])) return null;
                    // A prefix that KennungsLaenge knows but the table lacks, such as 14, still
                    // fails below when Regel returns null.
                    int lk = KennungsLaenge(text, i);
                    if (lk == 0 || i + lk > text.Length) return null;
                    kennung = text.Substring(i, lk);
                    i += lk;
                }
                KiRegel regel = Regel(kennung);
                if (regel == null) return null;
                int max = regel.Max;

                // An identifier at the very end gets an empty value, which Pruefen then reports if
                // its length is fixed.
                if (i >= text.Length) { paare.Add(new KeyValuePair<string, string>(kennung, "")); break; }
                // A value ends at its maximum length, at the next '(' or at the next GS, whichever
                // comes first. Without brackets, a variable value with no GS after it runs to its
                // maximum: "0104012345678901" followed by "10ABC" gives 01 with 14 digits and 10
                // with "ABC". In bracket mode, text left beyond the maximum does not start with
                // '(', so the next pass returns null.
                int laenge = Math.Min(max, text.Length - i);
                int n = text.IndexOf('(', i); if (n >= 0 && n - i < laenge) laenge = n - i;
                int g = text.IndexOf('\u001d', i); if (g >= 0 && g - i < laenge) laenge = g - i;
                string wert = text.Substring(i, laenge);
                i += laenge;
                paare.Add(new KeyValuePair<string, string>(kennung, wert));
            }
            return paare;
        }

        /// <summary>
        /// Built once on first use of the class; every lookup afterwards reads the same dictionary.
        /// </summary>
        private static readonly Dictionary<string, KiRegel> Kennungen = KennungenAnlegen();

        /// <summary>
        /// Returns null for null or unlisted identifiers; Zerlegen relies on this to reject unknown
        /// identifiers.
        /// </summary>
        internal static KiRegel Regel(string ki) {
            KiRegel regel;
            return ki != null && Kennungen.TryGetValue(ki, out regel) ? regel : null;
        }

        private static Dictionary<string, KiRegel> KennungenAnlegen() {
            var k = new Dictionary<string, KiRegel>();
            // Art 'n' allows digits only, 'x' any character, and 'd' six digits that Pruefen
            // checks as a YYMMDD date. fest requires exactly max characters, otherwise max is an
            // upper limit. Registering the same identifier again overwrites the earlier rule.
            Action<string, int, char, bool> reg = (ki, max, art, fest) => k[ki] = new KiRegel(max, art, fest);
            reg("00", 18, 'n', true);
            reg("01", 14, 'n', true);
            reg("02", 14, 'n', true);
            reg("03", 14, 'n', true);
            reg("10", 20, 'x', false);
            reg("11", 6, 'd', true);
            reg("12", 6, 'd', true);
            reg("13", 6, 'd', true);
            reg("15", 6, 'd', true);
            reg("16", 6, 'd', true);
            reg("17", 6, 'd', true);
            reg("20", 2, 'n', true);
            reg("21", 20, 'x', false);
            reg("22", 20, 'x', false);
            reg("235", 28, 'x', false);
            reg("240", 30, 'x', false);
            reg("241", 30, 'x', false);
            reg("242", 6, 'n', false);
            reg("243", 20, 'x', false);
            reg("250", 30, 'x', false);
            reg("251", 30, 'x', false);
            reg("253", 30, 'x', false);
            reg("254", 20, 'x', false);
            reg("255", 25, 'n', false);
            reg("30", 8, 'n', false);
            reg("37", 8, 'n', false);
            // Each base gets ten identifiers from an appended last digit, so 310 yields 3100 to
            // 3109, each fixed at six digits.
            foreach (int basis in new[] { 310, 311, 312, 313, 314, 315, 316, 320, 321, 322, 323, 324, 325, 326, 327, 328, 329, 330, 331, 332, 333, 334, 335, 336, 337,
                340, 341, 342, 343, 344, 345, 346, 347, 348, 349, 350, 351, 352, 353, 354, 355, 356, 357, 360, 361, 362, 363, 364, 365, 366, 367, 368, 369 })
                for (int z = 0; z <= 9; z++) reg(basis.ToString(CultureInfo.InvariantCulture) + z, 6, 'n', true);
            // The same appending pattern applies here: 390 gives 3900 to 3909, and so on for the
            // other bases.
            for (int z = 0; z <= 9; z++) {
                string a = z.ToString(CultureInfo.InvariantCulture);
                reg("390" + a, 15, 'n', false);
                reg("391" + a, 18, 'n', false);
                reg("392" + a, 15, 'n', false);
                reg("393" + a, 18, 'n', false);
                reg("394" + a, 4, 'n', true);
                reg("395" + a, 6, 'n', true);
                reg("703" + a, 30, 'x', false);
                reg("723" + a, 30, 'x', false);
            }
            reg("400", 30, 'x', false);
            reg("401", 30, 'x', false);
            reg("402", 17, 'n', true);
            reg("403", 30, 'x', false);
            // 410 to 417 are fixed 13-digit numbers, which Pruefen also runs through Pruefziffer.
            for (int ki = 410; ki <= 417; ki++) reg(ki.ToString(CultureInfo.InvariantCulture), 13, 'n', true);
            reg("420", 20, 'x', false);
            reg("421", 12, 'x', false);
            reg("422", 3, 'n', true);
            reg("423", 15, 'n', false);
            reg("424", 3, 'n', true);
            reg("425", 15, 'n', false);
            reg("426", 3, 'n', true);
            reg("427", 3, 'x', false);
            reg("4300", 35, 'x', false);
            reg("4301", 35, 'x', false);
            reg("4302", 70, 'x', false);
            reg("4303", 70, 'x', false);
            reg("4304", 70, 'x', false);
            reg("4305", 70, 'x', false);
            reg("4306", 70, 'x', false);
            reg("4307", 2, 'x', true);
            reg("4308", 30, 'x', false);
            reg("4309", 20, 'n', true);
            reg("4310", 35, 'x', false);
            reg("4311", 35, 'x', false);
            reg("4312", 70, 'x', false);
            reg("4313", 70, 'x', false);
            reg("4314", 70, 'x', false);
            reg("4315", 70, 'x', false);
            reg("4316", 70, 'x', false);
            reg("4317", 2, 'x', true);
            reg("4318", 20, 'x', false);
            reg("4319", 30, 'x', false);
            reg("4320", 35, 'x', false);
            reg("4321", 1, 'n', true);
            reg("4322", 1, 'n', true);
            reg("4323", 1, 'n', true);
            reg("4324", 10, 'n', true);
            reg("4325", 10, 'n', true);
            reg("4326", 6, 'd', true);
            reg("4330", 7, 'x', false);
            reg("4331", 7, 'x', false);
            reg("4332", 7, 'x', false);
            reg("4333", 7, 'x', false);
            reg("7001", 13, 'n', true);
            reg("7002", 30, 'x', false);
            reg("7003", 10, 'n', true);
            reg("7004", 4, 'n', false);
            reg("7005", 12, 'x', false);
            reg("7006", 6, 'd', true);
            reg("7007", 12, 'n', false);
            reg("7008", 3, 'x', false);
            reg("7009", 10, 'x', false);
            reg("7010", 2, 'x', false);
            reg("7011", 10, 'n', false);
            reg("7020", 20, 'x', false);
            reg("7021", 20, 'x', false);
            reg("7022", 20, 'x', false);
            reg("7023", 30, 'x', false);
            reg("7040", 4, 'x', true);
            // 710 to 716 are three-digit identifiers, matching KennungsLaenge returning 3 for
            // prefix 71.
            for (int ki = 710; ki <= 716; ki++) reg(ki.ToString(CultureInfo.InvariantCulture), 20, 'x', false);
            reg("7240", 20, 'x', false);
            reg("7241", 2, 'n', true);
            reg("7242", 25, 'x', false);
            reg("8001", 14, 'n', true);
            reg("8002", 20, 'x', false);
            reg("8003", 30, 'x', false);
            reg("8004", 30, 'x', false);
            reg("8005", 6, 'n', true);
            reg("8006", 18, 'n', true);
            reg("8007", 34, 'x', false);
            reg("8008", 12, 'n', false);
            reg("8009", 50, 'x', false);
            reg("8010", 30, 'x', false);
            reg("8011", 12, 'n', false);
            reg("8012", 20, 'x', false);
            reg("8013", 25, 'x', false);
            reg("8017", 18, 'n', true);
            reg("8018", 18, 'n', true);
            reg("8019", 10, 'n', false);
            reg("8020", 25, 'x', false);
            reg("8026", 18, 'n', true);
            reg("8030", 90, 'x', false);
            reg("8110", 70, 'x', false);
            reg("8111", 4, 'n', true);
            reg("8112", 70, 'x', false);
            reg("8200", 70, 'x', false);
            reg("90", 30, 'x', false);
            // 91 to 99 are two-digit identifiers, matching KennungsLaenge returning 2 for prefixes
            // of 90 and above.
            for (int ki = 91; ki <= 99; ki++) reg(ki.ToString(CultureInfo.InvariantCulture), 90, 'x', false);
            return k;
        }

        // Plausibilitaet: leere Liste = in Ordnung, sonst Liste der Hinweise.
        public static List<string> Pruefen(string eingabe) {
            var meldungen = new List<string>();
            // Empty input yields an empty list, which means no warnings.
            if (string.IsNullOrWhiteSpace(eingabe)) return meldungen;

            var paare = Zerlegen(eingabe);
            // A failed split stops all further checks. If the input has no '(' at all, no message
            // is added and the list stays empty.
            if (paare == null) {
                // Kommt eine unbekannte Kennung vor, wird sie genannt; sonst der Hinweis
                // auf die unvollstaendige Klammer-Schreibweise.
                if (eingabe.IndexOf('(') >= 0) {
                    string falsch = UnbekannteKennung(eingabe);
                    meldungen.Add(falsch != null
                        ? Language.L("GS1: Die Kennung ({0}) gibt es nicht. Ohne sie lassen sich keine Trennzeichen setzen, und der Scanner liest Werte zusammen. Prüfe die Schreibweise.", falsch)
                        : Language.L("GS1: Die Klammer-Schreibweise ist unvollständig. Jede Kennung gehört in runde Klammern, zum Beispiel (01)…(10)… – sonst lassen sich keine Trennzeichen setzen."));
                }
                return meldungen;
            }

            var gesehen = new List<string>();
            foreach (var paar in paare) {
                string ki = paar.Key, wert = paar.Value;
                gesehen.Add(ki);
                KiRegel regel = Regel(ki);
                // Regel cannot be null here, because Zerlegen only keeps pairs whose identifier is
                // in the table.
                int max = regel.Max; char art = regel.Art; bool fest = regel.Fest;
                if (fest && wert.Length != max)
                    meldungen.Add(Language.L("GS1: KI ({0}) braucht genau {1} Zeichen, hat aber {2} („{3}“).", ki, max, wert.Length, wert));
                if (!fest && wert.Length > max)
                    meldungen.Add(Language.L("GS1: KI ({0}) darf höchstens {1} Zeichen, hat aber {2} („{3}“).", ki, max, wert.Length, wert));
                // Values with non-digits under an 'n' or 'd' rule get this warning. For GTIN, SSCC
                // and GLN the check-digit warning below fires as well, since Pruefziffer rejects
                // non-digits.
                if (art != 'x' && !wert.All(char.IsDigit))
                    meldungen.Add(Language.L("GS1: KI ({0}) darf hier nur Ziffern enthalten („{1}“).", ki, wert));
                // Only month 1 to 12 and a day of at most 31 are checked. "241300" fails for month
                // 13, while day 00 or 31 February passes.
                if (art == 'd' && wert.Length == 6 && wert.All(char.IsDigit)) {
                    var tag = int.Parse(wert.Substring(4, 2), CultureInfo.InvariantCulture);
                    var monat = int.Parse(wert.Substring(2, 2), CultureInfo.InvariantCulture);
                    if (monat < 1 || monat > 12 || tag > 31)
                        meldungen.Add(Language.L("GS1: KI ({0}) trägt kein plausibles Datum JJMMTT („{1}“).", ki, wert));
                }
                if ((ki == "01" || ki == "02" || ki == "03") && wert.Length == 14 && !Pruefziffer(wert))
                    meldungen.Add(Language.L("GS1: GTIN in ({0}) hat eine falsche Prüfziffer („{1}“).", ki, wert));
                if (ki == "00" && wert.Length == 18 && !Pruefziffer(wert))
                    meldungen.Add(Language.L("GS1: SSCC in (00) hat eine falsche Prüfziffer („{0}“).", wert));
                // Matches identifiers 410 through 417.
                if (ki.Length == 3 && ki[0] == '4' && ki[1] == '1' && ki[2] >= '0' && ki[2] <= '7' && wert.Length == 13 && !Pruefziffer(wert))
                    meldungen.Add(Language.L("GS1: GLN in ({0}) hat eine falsche Prüfziffer („{1}“).", ki, wert));
                if ((ki == "402" && wert.Length == 17 || ((ki == "8017" || ki == "8018") && wert.Length == 18))
                        && wert.All(char.IsDigit) && !Pruefziffer(wert))
                    meldungen.Add(Language.L("GS1: Die Nummer in ({0}) hat eine falsche Prüfziffer („{1}“).", ki, wert));
            }

            // Any repeated identifier triggers one message listing all identifiers in input order,
            // so "(10)A(10)B" reports "10, 10".
            if (gesehen.Count != gesehen.Distinct().Count())
                meldungen.Add(Language.L("GS1: Eine Kennung kommt doppelt vor ({0}).", string.Join(", ", gesehen)));
            return meldungen;
        }

        // Erste Kennung in den Klammern, die es nicht gibt; sonst null.
        private static string UnbekannteKennung(string eingabe) {
            // The pattern takes the text between a '(' and the next ')' with no bracket inside.
            // The first trimmed one missing from the table is returned; null means every bracketed
            // identifier is known and the failure lies elsewhere.
            foreach (Match treffer in Regex.Matches(eingabe, @"\(([^()]*)\)")) {
                string kennung = treffer.Groups[1].Value.Trim();
                if (Regel(kennung) == null) return kennung;
            }
            return null;
        }

        // KI-Regel: Laengenobergrenze, Zeichenart und ob die Laenge fest ist.
        internal sealed class KiRegel {
            /// <summary>
            /// Upper length limit for the value, or its exact length when Fest is set; all three
            /// fields are set only in the constructor.
            /// </summary>
            public readonly int Max;
            public readonly char Art;
            public readonly bool Fest;
            public KiRegel(int max, char art, bool fest) { Max = max; Art = art; Fest = fest; }
        }
    }
}
