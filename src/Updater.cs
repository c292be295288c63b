/*
 * Checks for and installs newer releases of the running program. Check fetches a signed version
 * envelope with a cache-busting query. Parse accepts the payload only if its RSA signature over
 * SHA-256 verifies, and the resulting Info is compared against the running assembly version.
 * Download then streams the installer from the signed HTTPS Url into a folder, reporting whole
 * percentages, and keeps the file only if its SHA-256 matches the signed checksum. StartInstall
 * launches that verified setup and passes the current process id so it can wait for this process
 * to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

# region Aktualisierung (1.wien)
namespace RalveNex {
  // Automatische Aktualisierung der installierten Fassung aus 1.wien:
  // Fassung prüfen, unterschrieben holen, Setup laden und prüfen, starten.
  public static class Updater {
    public const string ManifestUrl = "https://1.wien/downloads/label-studio/version-v2.json";

    public const string UpdatePublicKeyXml =
      "<RSAKeyValue><Modulus>27LUq8qY41jgiDUhSbTxY0aXIM6OyL5vlNFQyaC2HxB7Buonme962VHT0p63v/GB/PjkaKlZKS5+zCFbBn8fTyXZZHqS7P7YiV9xJKMGxkvgvOa9SLt2uNopfB1SrYpWeN5AdpbcsZhGhQaOTi9fSew87gf8IetkTPjXWE9NDXYzpRmhnmy2Rfkuf3M0IisZYgDszUVl+63Sn8u2FovD9QbwX0arerOlrZg56+W2z5nVYBcZHLWeGgUOLjgDmR69diITTOnJUe9U8R9WLUW1z/bia6alY3RFGVSE3u094xsJ3ye9S0v+eO2sf2UvJ1UZE0Q0uIiAzx1mvahAbzFZohMKbCItWPow+qFm6CVBh01OK2+IxYH3Dktf8ufZu6vlqNMSiQzPLHO0Cs2mxw1HodWONeLrnwjrs6tPS0pMVXhI+v9/tmznmr0tQor7ZPgLE0Z11O24RaA5VRefkoX0y9L0Af8Zx8POyvt/TcNyJ9HaCxcBRttdubdUGJ+pIqeN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public const string Seite = "https://1.wien/label-studio/";

    /// Formatkennung des Signaturumschlags.
    public const string UmschlagFormat = "mitara-version";

    /// Fassung, die gerade läuft.
    public static Version Current {
      get { return typeof(Updater).Assembly.GetName().Version; }
    }

    public static string CurrentText {
      get { return Current.ToString(3); }
    }

    // Installiert unter %LOCALAPPDATA%\Programs.
    public static bool Installed {
      get {
        try {
          string lokal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
          // Counts as installed only when the base directory lies under
          // LocalApplicationData\Programs; the appended separator keeps a sibling such as
          // "ProgramsX" from matching, and any exception counts as not installed.
          return AppDomain.CurrentDomain.BaseDirectory
            .StartsWith(Path.Combine(lokal, "Programs") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        } catch {
          return false;
        }
      }
    }

    private static Client Neu(int frist) {
      // Adds TLS 1.2 to the process-wide protocol set without removing others, so it also affects
      // later connections made by this process; failures are ignored.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
      Client c = new Client();
      c.Frist = frist;
      // Bypassing the cache makes every check and download reach the server.
      c.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
      c.Headers["User-Agent"] = "mitara-Label-Studio/" + CurrentText;
      c.Encoding = Encoding.UTF8;
      return c;
    }

    // Liest die signierte Fassungsangabe und prüft sie.
    //
    // Die Datei hat die Form { format, payload, signature }; unterschrieben
    // wird die decodierte Nutzlast.
    internal static Info Parse(string json) {
      // Verifies against the public key built into the program.
      return Parse(json, UpdatePublicKeyXml);
    }

    /// <summary>
    /// Checks run in order: envelope shape, base64 decoding, signature, and only then payload
    /// deserialization, so unsigned content never becomes an Info; only Version is required here.
    /// </summary>
    internal static Info Parse(string json, string schluesselXml) {
      if (string.IsNullOrWhiteSpace(json)) {
        throw new Exception("Die Update-Datei ist leer.");
      }
      Umschlag hulle = null;
      try {
        hulle = new JavaScriptSerializer().Deserialize<Umschlag>(json);
      } catch { }
      // A deserialization failure leaves hulle null, so malformed JSON is reported the same way as
      // an envelope with a wrong format tag or a missing field.
      if (hulle == null || hulle.Format != UmschlagFormat || string.IsNullOrEmpty(hulle.Payload) || string.IsNullOrEmpty(hulle.Signature)) {
        throw new Exception("Die Fassungsangabe von 1.wien ist nicht unterschrieben. Sie wird deshalb nicht verwendet -" +
          " lade die neue Fassung bei Bedarf selbst von 1.wien.");
      }
      byte[] nutzlast, signatur;
      try {
        nutzlast = Convert.FromBase64String(hulle.Payload);
        signatur = Convert.FromBase64String(hulle.Signature);
      } catch {
        throw new Exception("Die Fassungsangabe von 1.wien ist beschädigt.");
      }
      // The signature covers the exact decoded payload bytes, so any change to them, even
      // whitespace, fails verification.
      if (!Unterschrift(nutzlast, signatur, schluesselXml)) {
        throw new Exception("Die Fassungsangabe von 1.wien trägt keine gültige Unterschrift und wird nicht verwendet.");
      }
      Info info;
      try {
        info = new JavaScriptSerializer().Deserialize<Info>(Encoding.UTF8.GetString(nutzlast));
      } catch (Exception) {
        throw new Exception("Die Update-Datei auf 1.wien ist nicht lesbar.");
      }
      if (info == null || string.IsNullOrWhiteSpace(info.Version)) {
        throw new Exception(Language.L("Die Update-Datei auf 1.wien ist unvollständig."));
      }
      return info;
    }

    // Prüft die Unterschrift einer Nutzlast (SHA256, RSA).
    private static bool Unterschrift(byte[] daten, byte[] signatur, string schluesselXml) {
      try {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
          RsaHilfe.FromXmlStringInternal(rsa, schluesselXml);
          return rsa.VerifyData(daten, new SHA256CryptoServiceProvider(), signatur);
        }
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Serializes info, signs its UTF-8 bytes with the private key and wraps both in the envelope
    /// format that Parse reads back with the matching public key.
    /// </summary>
    internal static string Unterschreiben(Info info, string privatXml) {
      string json = new JavaScriptSerializer().Serialize(info);
      byte[] daten = Encoding.UTF8.GetBytes(json);
      byte[] signatur;
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        RsaHilfe.FromXmlStringInternal(rsa, privatXml);
        signatur = rsa.SignData(daten, new SHA256CryptoServiceProvider());
      }
      return new JavaScriptSerializer().Serialize(new Umschlag {
        Format = UmschlagFormat,
        Payload = Convert.ToBase64String(daten),
        Signature = Convert.ToBase64String(signatur)
      });
    }

    internal static bool NewerThan(string json, string eigene) {
      return NewerThan(json, eigene, UpdatePublicKeyXml);
    }

    internal static bool NewerThan(string json, string eigene, string schluesselXml) {
      // Parse runs first, so a bad envelope throws even when eigene is unparseable; an unparseable
      // eigene then returns false. Example: payload version "2.5" against eigene "2.4.9" compares
      // minor 5 > 4 and returns true.
      Info info = Parse(json, schluesselXml);
      Version v;
      if (!Version.TryParse(eigene, out v)) {
        return false;
      }
      return info.Zahl > v;
    }

    /// Prüft die Fassungsangabe. Liefert die neue Fassung oder null.
    public static Info Check() {
      string json;
      using (Client c = Neu(8000)) {
        // Appends a tick-based t parameter, using "?" or "&" depending on whether the URL already
        // has a query, so each request URL is unique; the timeout is 8 seconds.
        json = c.DownloadString(ManifestUrl + (ManifestUrl.IndexOf('?') < 0 ? "?" : "&") + "t=" + DateTime.UtcNow.Ticks);
      }
      Info info = Parse(json);
      // Unlike Parse, Check also requires a download URL.
      if (string.IsNullOrWhiteSpace(info.Url)) {
        throw new Exception(Language.L("Die Update-Datei auf 1.wien ist unvollständig."));
      }
      // Equal or older releases yield null; a payload version that cannot be parsed becomes 0.0
      // and so also yields null.
      if (info.Zahl <= Current) {
        return null;
      }
      return info;
    }

    /// Lädt die Datei und prüft sie gegen die Prüfsumme der Fassungsangabe. Liefert den Pfad.
    public static string Download(Info info, string ordner, Action<int> melden) {
      // Nur per HTTPS.
      if (info == null || string.IsNullOrWhiteSpace(info.Url) || !info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
        throw new Exception("Die Fassungsangabe nennt keine gesicherte Adresse (https). Es wird nichts geladen.");
      }
      Directory.CreateDirectory(ordner);
      string ziel = Path.Combine(ordner, "mitara-Label-Studio-" + info.Zahl.ToString(info.Zahl.Build < 0 ? 2 : 3) + "-Setup.exe");
      // A leftover file from an earlier attempt is removed first; if that fails, File.Create
      // overwrites it anyway.
      if (File.Exists(ziel)) {
        try { File.Delete(ziel); } catch { }
      }
      // Allows 600000 ms, ten minutes, for the download request.
      using (Client c = Neu(600000)) {
        using (Stream quelle = c.OpenRead(info.Url)) {
          using (FileStream ausgabe = File.Create(ziel)) {
            long gesamt = 0;
            // The Content-Length header is preferred; if it is missing, unparseable or zero, the
            // signed Size is used, and if both are zero no progress is reported.
            try { long.TryParse(c.ResponseHeaders == null ? null : c.ResponseHeaders["Content-Length"], out gesamt); } catch { }
            if (gesamt <= 0) {
              gesamt = info.Size;
            }
            byte[] puffer = new byte[81920];
            int n;
            long gelesen = 0;
            int zuletzt = -1;
            while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0) {
              ausgabe.Write(puffer, 0, n);
              gelesen += n;
              if (gesamt > 0 && melden != null) {
                // Multiplies before dividing in long arithmetic and caps the result at 100.
                // Example: 81920 of 1000000 bytes gives 8; melden is called only when the
                // percentage changes.
                int prozent = (int)Math.Min(100, gelesen * 100 / gesamt);
                if (prozent != zuletzt) {
                  zuletzt = prozent;
                  melden(prozent);
                }
              }
            }
          }
        }
      }
      // The hash is computed after all streams are closed, so it covers the complete file.
      string summe = Hash(ziel);
      // Hash yields uppercase hex while the signed value may use either case; a missing Sha256
      // never matches, so the file is then deleted.
      if (!string.Equals(summe, info.Sha256, StringComparison.OrdinalIgnoreCase)) {
        try { File.Delete(ziel); } catch { }
        throw new Exception(Language.L("Die heruntergeladene Datei stimmt nicht mit der veröffentlichten Prüfsumme überein. Bitte die neue Fassung von {0} laden.", Seite));
      }
      // Removes the Zone.Identifier alternate data stream if present; errors such as a missing
      // stream are ignored.
      try { File.Delete(ziel + ":Zone.Identifier"); } catch { }
      return ziel;
    }

    /// SHA-256 in Großbuchstaben hexadezimal.
    internal static string Hash(string pfad) {
      // Streams the file through SHA-256 and turns the 32-byte result into 64 hex characters.
      using (SHA256 sha = SHA256.Create())
      using (FileStream strom = File.OpenRead(pfad)) {
        byte[] roh = sha.ComputeHash(strom);
        StringBuilder b = new StringBuilder(64);
        foreach (byte b1 in roh) {
          b.Append(b1.ToString("X2"));
        }
        return b.ToString();
      }
    }

    /// Startet die Setup-Datei still (/silent), lässt sie auf das Ende dieses Prozesses
    /// warten (/waitfor) und bei Bedarf das Programm danach neu starten (/start).
    public static void StartInstall(string setup, bool neustart) {
      // Example: process id 4321 with neustart gives "/silent /waitfor:4321 /start".
      string auftrag = "/silent /waitfor:" + Process.GetCurrentProcess().Id + (neustart ? " /start" : "");
      ProcessStartInfo si = new ProcessStartInfo(setup, auftrag);
      si.UseShellExecute = false;
      Process.Start(si);
    }

    /// <summary>
    /// Deserialized from the signed payload; Sha256 is compared with Hash output and Size is the
    /// fallback for progress.
    /// </summary>
    public sealed class Info {
      public string Version { get; set; }
      public string Url { get; set; }
      public string Sha256 { get; set; }
      public string Notes { get; set; }
      public long Size { get; set; }

      public Version Zahl {
        get {
          Version v;
          // A missing or unparseable Version becomes 0.0, so such an Info never counts as newer
          // than a real version.
          return System.Version.TryParse(Version ?? "", out v) ? v : new Version(0, 0);
        }
      }
    }

    /// <summary>
    /// Applies Frist, in milliseconds, as the Timeout of every request it creates; Neu sets Frist
    /// before any request is made.
    /// </summary>
    private sealed class Client : WebClient {
      public int Frist = 10000;
      protected override WebRequest GetWebRequest(Uri adresse) {
        WebRequest r = base.GetWebRequest(adresse);
        if (r != null) {
          r.Timeout = Frist;
        }
        return r;
      }
    }

    /// Signaturumschlag der Fassungsangabe: Nutzlast und Unterschrift in base64.
    private sealed class Umschlag {
      public string Format { get; set; }
      public string Payload { get; set; }
      public string Signature { get; set; }
    }
  }
}
# endregion
