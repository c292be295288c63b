/*
 * Saves, loads and checks label documents as JSON and fills the placeholders in their texts. Save
 * writes through a temporary copy next to the target, and falls back to writing directly into the
 * target. Encode writes properties in a fixed order and leaves out optional flags that are not
 * set. Decode reads the JSON and always runs Validate, which rejects bad values and can also
 * correct the document in place. Resolve tries each placeholder in a fixed order: running number,
 * today, date arithmetic, manual inputs, then the row's data fields. Manual inputs come from the
 * shared static Eingaben dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Reflection;
namespace RalveNex {
  // Ordner unter %LOCALAPPDATA%\1.wien\Label Studio.
  public static class Store {
    /// <summary>
    /// Each access calls FolderGetter, so the default getter creates the folder again every time,
    /// and assigning another delegate moves all stored files.
    /// </summary>
    public static string Folder { get { return FolderGetter(); } }
    // Schreibt die Vorlagendatei: erst neben die Datei und die vorhandene Datei
    // ersetzen (atomare Ersetzung → bei Stromausfall bleibt die alte Datei),
    // geht das nicht, direkt in die Datei schreiben (Sperre durch Antivirus,
    // Dateisystem ohne Ersetzen) und die Zwischenkopie zurückräumen.
    public static void Save(string path, string text) {
      // The temporary name is fixed, so a leftover copy from an earlier failed save is simply
      // overwritten.
      string neu = path + ".tmp";
      try {
        File.WriteAllText(neu, text, Encoding.UTF8);
        // Replace is passed no backup name, and Move is used when no target exists yet; a failure
        // in either step goes to the fallback below.
        if (File.Exists(path)) File.Replace(neu, path, null); else File.Move(neu, path);
      } catch {
        // The finally block deletes the temporary copy whether the direct write works or throws,
        // and the return keeps Discard from running twice.
        try { File.WriteAllText(path, text, Encoding.UTF8); }
        catch { throw new Exception(Language.L("Die Datei konnte nicht geschrieben werden: {0}. Pruefe, ob sie in einem anderen Programm geoeffnet ist oder schreibgeschuetzt.", path)); }
        finally { Discard(neu); }
        return;
      }
      Discard(neu);
    }
    /// <summary>
    /// All errors are swallowed, so a temporary file that cannot be deleted never makes a save
    /// fail.
    /// </summary>
    private static void Discard(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    // Die Liste der zuletzt geoeffneten Dateien: die geoeffnete ganz nach oben,
    // der Rest in der alten Reihenfolge, ohne Dubletten, hoechstens acht.
    internal static List<string> AddRecent(List<string> liste, string pfad) {
      // Example: list [a, B, b, c] with pfad "b" drops B and b, because they match ignoring case,
      // and gives [b, a, c].
      List<string> r = new List<string>();
      if (liste != null) foreach (string p in liste)
        if (!string.IsNullOrEmpty(p) && !string.Equals(p, pfad, StringComparison.OrdinalIgnoreCase) && !r.Contains(p, StringComparer.OrdinalIgnoreCase)) r.Add(p);
      r.Insert(0, pfad);
      // The new path is always inserted first, so trimming to eight only ever drops the oldest
      // entries.
      return r.Count > 8 ? r.GetRange(0, 8) : r;
    }
    // {Datum+n} / {Datum-n} [T|M|J] und {Datum…:Schreibweise} sind keine Feldnamen,
    // sondern Datumsrechnungen.
    internal static bool Datumsrechnung(string ausdruck, out string ergebnis) {
      ergebnis = null;
      if (string.IsNullOrEmpty(ausdruck)) return false;
      // Groups: 1 is the sign, 2 is up to five digits, 3 is the unit, 4 is a format of up to 20
      // characters without braces.
      Match m = Regex.Match(ausdruck.Trim(), @"^Datum(?:\s*([+-])\s*([0-9]{1,5})\s*([TtMmJj])?)?(?:\s*:\s*([^{}]{1,20}))?$");
      // A bare "Datum" needs an offset or a format to match here, so it fails and Resolve handles
      // it on its own.
      if (!m.Success || (!m.Groups[1].Success && !m.Groups[4].Success)) return false;
      int n = 0; if (m.Groups[1].Success && !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return false;
      if (m.Groups[1].Value == "-") n = -n;
      string muster = m.Groups[4].Success ? DatumsMuster(m.Groups[4].Value.Trim()) : null;
      string eh = m.Groups[3].Value.ToUpperInvariant();
      // With no unit the offset counts days. {Datum-99999J} leaves the DateTime range, and that is
      // reported as the message below.
      DateTime d; try { d = eh == "M" ? DateTime.Today.AddMonths(n) : eh == "J" ? DateTime.Today.AddYears(n) : DateTime.Today.AddDays(n); }
      catch { throw new Exception(Language.L("Die Datumsrechnung {0} führt aus dem Kalender heraus. Nimm eine kleinere Zahl.", "{" + ausdruck.Trim() + "}")); }
      // The invariant culture keeps separators literal. A one-letter pattern such as "M" gets a
      // "%" prefix so it is read as a custom format and not a standard one.
      ergebnis = muster != null ? d.ToString(muster.Length == 1 ? "%" + muster : muster, CultureInfo.InvariantCulture) : d.ToString(Language.DatumFormat);
      return true;
    }
    // TT.MM.JJJJ wird zu dd.MM.yyyy; Buchstaben aus anderen Systemen werden verstanden.
    internal static string DatumsMuster(string schreibweise) {
      // The second test requires a month or year letter, so "TT" alone is rejected. The token
      // pattern still lets runs like "TTT" through, and the length check further down catches
      // those.
      if (!Regex.IsMatch(schreibweise ?? "", @"^(?:[TtDd]{1,2}|[Mm]{1,2}|[JjYy]{2}|[JjYy]{4}|[./\- ])+$") || !Regex.IsMatch(schreibweise, @"[MmJjYy]"))
        throw new Exception(Language.L("Die Datumsschreibweise „{0}“ ist unbekannt. Erlaubt sind TT, MM, JJ und JJJJ mit Punkt, Schrägstrich oder Bindestrich dazwischen, etwa TT.MM.JJJJ oder MM/JJJJ.", schreibweise));
      StringBuilder s = new StringBuilder();
      // Example: "TT.MM.JJJJ" becomes "dd.MM.yyyy"; separators are copied unchanged.
      foreach (char ch in schreibweise) { char c = char.ToUpperInvariant(ch); s.Append(c == 'T' || c == 'D' ? 'd' : c == 'M' ? 'M' : (c == 'J' || c == 'Y') ? 'y' : ch); }
      string muster = s.ToString();
      // Boxing-free check on the mapped runs: "TTT" → "ddd" fails, and "JJJJJJ" → "yyyyyy" fails
      // because years must have two or four letters.
      if (Regex.Matches(muster, @"d+|M+|y+").Cast<Match>().Any(m => m.Value[0] == 'y' ? (m.Length != 2 && m.Length != 4) : m.Length > 2))
        throw new Exception(Language.L("Die Datumsschreibweise „{0}“ ist unbekannt. Erlaubt sind TT, MM, JJ und JJJJ mit Punkt, Schrägstrich oder Bindestrich dazwischen, etwa TT.MM.JJJJ oder MM/JJJJ.", schreibweise));
      return muster;
    }
    public static string Resolve(string text, Dictionary<string, string> row, int number, int digits) {
      return Regex.Replace(text ?? "", @"\{([^{}]+)\}", m => {
        // Placeholders that contain a quote are left in the text exactly as written.
        if (m.Groups[1].Value.IndexOf('"') >= 0) return m.Value;
        string name = m.Groups[1].Value.Trim();
        // The number is zero-padded to the given width, for example 7 with 4 digits gives "0007".
        if (name == "Nummer") return number.ToString("D" + digits);
        if (name == "Datum") return DateTime.Today.ToString(Language.DatumFormat);
        string rechnung; if (Datumsrechnung(name, out rechnung)) return rechnung;
        // A name that is exactly "Eingabe", with nothing after it, is not handled here and is
        // looked up as a normal data field.
        if (name.Length > 7 && name.StartsWith("Eingabe")) {
          string no = name.Substring(7);
          int nr;
          // The && chain parses only when the suffix is one or two digits, and it accepts only 1
          // to 3.
          if (no.Length >= 1 && no.Length <= 2 && no.All(char.IsDigit) && (nr = int.Parse(no, NumberStyles.Integer, CultureInfo.InvariantCulture)) >= 1 && nr <= 3) {
            if (row != null && row.ContainsKey(name)) return row[name];
            // A missing manual input gives an empty string, whereas a missing data field throws.
            string wert; Eingaben.TryGetValue(name, out wert);
            return wert ?? "";
          }
          throw new Exception(Language.L("{0} gibt es nicht. Genutzt werden {{Eingabe1}} bis {{Eingabe3}} – mehr bietet das Etikett nicht.", "{Eingabe" + no + "}"));
        }
        string feldwert;
        if (row != null) {
          // The exact key is tried first, then the first key that matches after trimming and
          // ignoring case, in the dictionary's enumeration order.
          if (row.TryGetValue(name, out feldwert)) return feldwert;
          foreach (KeyValuePair<string, string> e in row)
            if (string.Equals((e.Key ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)) return e.Value;
        }
        // One unknown name makes the whole Resolve call fail.
        throw new Exception(Language.L("Datenfeld fehlt: {0}", name));
      });
    }
    // Die Eingaben der laufenden Arbeitssitzung fuer {Eingabe1..3}; ein gleichnamiges
    // Datenfeld der Zeile hat Vorrang.
    public static Dictionary<string, string> Eingaben = new Dictionary<string, string>();
    /// <summary>
    /// A public delegate that can be assigned; by default it creates the folder on every call.
    /// </summary>
    public static Func<string> FolderGetter = () => {
      string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "1.wien", "Label Studio");
      Directory.CreateDirectory(p); return p; };
    public static string Encode(object doc) {
      JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
      // The converter handles LabelDocument and LabelItem, so the items nested in a document go
      // through it as well.
      s.RegisterConverters(new JavaScriptConverter[] { new FesteReihenfolge() });
      return s.Serialize(doc);
    }
    // JavaScriptSerializer bewahrt die Reihenfolge der Eigenschaften nicht.
    private sealed class FesteReihenfolge : JavaScriptConverter {
      private static readonly Type[] typen = new Type[] { typeof(LabelDocument), typeof(LabelItem) };
      private static readonly Dictionary<Type, PropertyInfo[]> geordnet = new Dictionary<Type, PropertyInfo[]>();
      // Diese Eigenschaften werden fortgelassen, wenn sie nicht gesetzt sind.
      private static readonly HashSet<string> nurWennGesetzt = new HashSet<string>(new string[] { "Klartext", "Kursiv", "Invers", "Gefuellt", "Rahmen", "Ecken", "Verhaeltnis", "NichtDrucken", "Gesperrt", "SchriftAnpassen", "DatumOk", "TreiberVorlage", "TreiberGeraet" });
      public override IEnumerable<Type> SupportedTypes { get { return typen; } }
      private static PropertyInfo[] Eigenschaften(Type t) {
        // The cache is static and shared, so it is filled under the lock.
        lock (geordnet) {
          PropertyInfo[] r;
          if (!geordnet.TryGetValue(t, out r)) {
            // Properties are sorted by metadata token, so each type is written in the same order
            // on every run.
            r = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
              .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(ScriptIgnoreAttribute), true))
              .OrderBy(p => p.MetadataToken).ToArray();
            geordnet[t] = r;
          }
          return r;
        }
      }
      public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer) {
        Dictionary<string, object> d = new Dictionary<string, object>();
        foreach (PropertyInfo p in Eigenschaften(obj.GetType())) {
          object v = p.GetValue(obj, null);
          // Boxed Equals compares types too, so a double zero and an int zero each need their own
          // test.
          if (nurWennGesetzt.Contains(p.Name) && (v == null || Equals(v, false) || Equals(v, 0d) || Equals(v, 0) || Equals(v, ""))) continue;
          d[p.Name] = v;
        }
        return d;
      }
      /// <summary>
      /// Decode uses a serializer without this converter, so reading never gets here.
      /// </summary>
      public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer) { throw new NotSupportedException(); }
    }
    public static LabelDocument Decode(string text) {
      LabelDocument doc;
      // Any parse error is replaced by a message for the user, and the original exception is
      // dropped.
      try { doc = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<LabelDocument>(text); }
      catch (Exception) { throw new Exception(Language.L("Diese Datei ist keine lesbare 1.wien-Etikettendatei. Sie ist beschädigt oder wurde in einem anderen Programm verändert.")); }
      // Validate throws on bad values, but it may also reset page sizes, drop the driver template
      // or shorten the device name.
      Validate(doc);
      return doc;
    }
    public static void Validate(LabelDocument d) {
      if (d == null || d.Version != 1 ||
          !Finite(d.Width) || !Finite(d.Height) || d.Width < 5 || d.Width > Fmt.MaxWidth || d.Height < 5 || d.Height > Fmt.MaxHeight ||
          d.Items == null || d.Items.Count > Fmt.MaxItems)
        throw new Exception("Ungültiges Vorlagenformat oder unzulässige Etikettengröße.");
      // Seitenmaße der Originalvorlage: nur passend zum Etikett behalten, sonst verwerfen.
      if (!Finite(d.VorlagenSeiteBreite) || !Finite(d.VorlagenSeiteHoehe) || d.VorlagenSeiteBreite < d.Width || d.VorlagenSeiteBreite > d.Width + 20 || Math.Abs(d.VorlagenSeiteHoehe - d.Height) > 0.05) {
        // Example: with a label 100 × 50, a page 110 × 50.03 is kept, while a page 130 wide is
        // reset to 0 × 0.
        d.VorlagenSeiteBreite = 0; d.VorlagenSeiteHoehe = 0;
      }
      // Angebrachte Treibervorlage: nur glaubhafte behalten, eine defekte wird verworfen.
      if (!string.IsNullOrEmpty(d.TreiberVorlage) && TreiberVorlageBytes(d) == null) { d.TreiberVorlage = null; d.TreiberGeraet = null; }
      if (d.TreiberGeraet != null && d.TreiberGeraet.Length > 64) d.TreiberGeraet = d.TreiberGeraet.Substring(0, 64);
      // The running number is allowed 1 to 12 digits and must not start below zero.
      if (d.SequenceDigits < 1 || d.SequenceDigits > 12 || d.SequenceStart < 0)
        throw new Exception("Ungültige Nummerierung.");
      // Verhaeltnis must be 0, 2 or 3. An empty Align is allowed.
      foreach (LabelItem it in d.Items)
        if (it == null || !Finite(it.X) || !Finite(it.Y) || !Finite(it.Width) || !Finite(it.Height) ||
            !Finite(it.FontSize) || !Finite(it.Rotation) || it.Width <= 0 || it.Height <= 0 || it.Width > 1000 ||
            it.Height > 1000 || it.FontSize < 1 || it.FontSize > 300 ||
            !Finite(it.Rahmen) || !Finite(it.Ecken) || it.Rahmen < 0 || it.Rahmen > 50 || it.Ecken < 0 || it.Ecken > 500 ||
            (it.Verhaeltnis != 0 && it.Verhaeltnis != 2 && it.Verhaeltnis != 3))
          throw new Exception("Ungültige Objekteigenschaften.");
        else if (!(new[] { "Text", "Logo", "Bild", "Linie", "Rechteck", "Code128", "EAN13", "EAN8", "UPCA", "UPCE", "Code39", "Code93", "Codabar", "ITF14", "GS1_128", "DataMatrix", "PDF417", "Aztec", "QR" }).Contains(it.Kind))
          throw new Exception("Unbekannter Objekttyp.");
        else if (!String.IsNullOrEmpty(it.Align) && !(new[] { "Links", "Mitte", "Rechts" }).Contains(it.Align))
          throw new Exception("Unbekannte Textausrichtung.");
    }
    private static bool Finite(double x) { return !Double.IsNaN(x) && !Double.IsInfinity(x); }
    // Die Bytes der angebrachten Treibervorlage, nur wenn sie glaubhaft ist:
    // Kopflänge 220 an Stelle 68, Kopf und Restlänge an Stelle 70 ergeben die Dateilänge.
    public static byte[] TreiberVorlageBytes(LabelDocument d) {
      // The cap of 100000 Base64 characters limits decoding to about 75000 bytes, before the
      // 65536-byte check.
      if (d == null || string.IsNullOrEmpty(d.TreiberVorlage) || d.TreiberVorlage.Length > 100000) return null;
      byte[] b;
      try { b = Convert.FromBase64String(d.TreiberVorlage); } catch { return null; }
      if (b.Length < 220 || b.Length > 65536) return null;
      // Both values are read as little-endian 16-bit numbers. Example: a 300-byte template needs
      // 220 at offset 68 and 80 at offset 70.
      int kopf = b[68] | b[69] << 8, drucke = b[70] | b[71] << 8;
      if (kopf != 220 || kopf + drucke != b.Length) return null;
      return b;
    }
  }
}
