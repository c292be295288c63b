/*
 * Decides whether the program runs as a trial, as licensed, or capped to a small batch size. It
 * draws on three inputs: an RSA-signed licence envelope, a signed per-PC registration fetched from
 * the vendor's server, and a local JSON record kept in the user's local application-data folder.
 * Both kinds of envelope carry a Base64 payload and a SHA-256 RSA signature, and these are checked
 * against the embedded public key before their JSON is read. Aktuell gathers licence, machine ID,
 * effective time, registration and record entries into a Lage and hands it to Bewerten, which
 * touches no files. The record is a string dictionary guarded by one lock and sealed with a
 * checksum; it is written to a main file and then a backup, and rebuilt from the backup when
 * missing or inconsistent. Verbinden posts the licence and machine ID, adopts the server's clock,
 * stores the reply and notes the contact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RalveNex
{
    /// <summary>
    /// Prüft eine Lizenzdatei (.wienlicense). Der öffentliche Schlüssel steckt fest im
    /// Programm; der geheime liegt auf dem Server. Eine gleichnamige Datei, die nicht von
    /// 1.wien unterschrieben ist, wird NICHT akzeptiert.
    /// </summary>
    public static class License
    {
        // ============================================================
        // ÖFFENTLICHER SCHLÜSSEL - wird in jedes Programm eingebaut.
        // Der GEHEIME liegt nur auf dem Server und verlässt ihn nie.
        // Ohne ihn unterschrieben, akzeptiert das Programm die Lizenzdatei nicht.
        // ============================================================
        public const string PublicKeyXml =
            "<RSAKeyValue><Modulus>qk0+vLKkNBI/p0MZClF0LY1uV3Uh+20U/QVHy1tF30SRZkPuu9N2EuOYIevdhLMdvUDi/HtD1eDBCkIAICU5kLUYMBX9OfnElSo5SaCwwsJ79xLbbO2Ydrdnk56RIBHAsxEXZu1XeU+HndN8y9jvA7mm3mLwQwVd/aZgqukLdKnV0uW2KU1gcZGChq8DcD+BlZId9zitp3Ai3UfRpau173XWwhAygfsrT2UfCAqYbWpoL2uRsvfNhsGNkXvZJ5LvEfRf2DPbez6ZzfNH99zRDxbgdbQQcjH1T0Uht+GXVKybXUPmoEmiiZy4jwuopvGaMuUOpBE3duAIEP74HbWJtQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Bewerten adds this to the date part of the trial start, so the trial always ends at
        /// midnight UTC, whatever hour it began.
        /// </summary>
        public const int TrialDays = 7;
        /// <summary>
        /// Used by State.MaxSerie: a capped state allows batches of this size, any other state
        /// allows 500.
        /// </summary>
        public const int FreeBatchLimit = 20;

        /// <summary>
        /// The Format tag that PruefenMit demands in a licence envelope, compared with exact case;
        /// Unterschreiben writes the same tag.
        /// </summary>
        public const string Umschlag = "1.wien-license";
        // Lizenzarten. Eine Datei ohne passenden "Type" wird nicht angenommen.
        public const string Typ = "Standard";
        /// <summary>Lebenslange Lizenz. Läuft nicht ab.</summary>
        public const string TypLebenslang = "Lifetime";
        public const int PreisJahr = 149;
        public const int PreisLebenslang = 299;
        public const string KaufenUrl = "https://1.wien/label-studio/kaufen/";
        public const string SeiteUrl = "https://1.wien/label-studio/";
        public const string DateiName = "lizenz.wienlicense";

        // Die Anmeldung («Merkmal») eines PCs an die Lizenz.
        public const string MerkmalUrl = "https://1.wien/licensering/aktivieren.php";
        public const string MerkmalFormat = "mitara-merkmal";
        public const int MerkmalTage = 30;
        /// <summary>
        /// Days after the registration's Expires during which Bewerten still reports Licensed, but
        /// with Gnade set and a new contact requested.
        /// </summary>
        public const int GnadeTage = 7;
        /// <summary>
        /// Upper bound, inclusive, on whole days since the first start with a licence file during
        /// which an unregistered licence still counts as Licensed.
        /// </summary>
        public const int ErstkontaktTage = 30;
        /// <summary>
        /// Suffix of the backup copy of the record file; StandSchreiben writes it only after the
        /// main file succeeded.
        /// </summary>
        private const string SicherungEndung = ".gut";
        /// <summary>
        /// Suffix for copies of damaged files; DefektBeiseite appends a UTC time stamp to it.
        /// </summary>
        private const string DefektEndung = ".defekt-";
        /// <summary>
        /// Name of the record field that holds the checksum; Pruefsumme leaves this key out of its
        /// own hash.
        /// </summary>
        internal const string PruefsummeSchluessel = "Pruefsumme";
        /// <summary>
        /// Serialises every read-modify-write of the record. Monitor locks are re-entrant, so
        /// StandSchreiben and Repariert may lock again while StandAendern or Stand already holds
        /// it.
        /// </summary>
        private static readonly object StandSchloss = new object();

        /// <summary>Schickt die Anfrage an den Server. Ersetzbar in Prüfungen, sonst unverändert.</summary>
        public static Func<string, string> Senden = anfrage =>
        {
            // Moderne Server nehmen TLS 1.2; ältere Systeme spielen die Verschlüsselung dann nicht mit.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch { /* unverändert */ }
            // A fresh client per request; Frist sets a 15 second timeout on the underlying
            // request.
            using (var geduld = new Frist())
            {
                geduld.Encoding = Encoding.UTF8;
                geduld.Headers["Content-Type"] = "application/json; charset=utf-8";
                // Bypassing the cache makes every registration request reach the server and not a
                // cached reply.
                geduld.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                geduld.Headers["User-Agent"] = "mitara-Label-Studio/" + typeof(License).Assembly.GetName().Version.ToString(3);
                try
                {
                    // UploadString posts the JSON body and returns the response body as a string
                    // decoded with the UTF-8 encoding set above.
                    return geduld.UploadString(MerkmalUrl, anfrage);
                }
                catch (System.Net.WebException fehler)
                {
                    // Ein Hindernis («gesperrt», «zu oft») oder ein Wartungshinweis kommt mit Code
                    // zurück. Der Inhalt wird ausgewertet, nicht der Statuscode weggeworfen.
                    var inhalt = KoerperAusAusnahme(fehler);
                    // A non-empty error body is handed back like a normal reply, so AntwortLesen
                    // can find an obstacle such as a block or rate limit in it. Only a body-less
                    // failure propagates as an exception.
                    if (!string.IsNullOrWhiteSpace(inhalt)) return inhalt;
                    throw;
                }
            }
        };

        /// <summary>
        /// A new serializer is built on every call, so no serializer state is shared between the
        /// lock holders and the network code.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            // Genug Platz auch für lange Inhalte; das Standardmaß ist da sehr knapp.
            return new JavaScriptSerializer { MaxJsonLength = 2000000 };
        }

        /// <summary>Die Stempeldatei: Testbeginn, Erstkontakt, höchste gesehene Zeit,
        /// Versatz zur Serverzeit und letzter Kontakt.</summary>
        private static string StatusPfad
        {
            // Each access calls Ordner again, which also tries to create the folder; a replaced
            // Ordner delegate therefore redirects all three files at once.
            get { return Path.Combine(Ordner(), "lizenz.json"); }
        }

        /// <summary>Wo die Lizenzdatei abgelegt wird.</summary>
        private static string LizenzPfad
        {
            get { return Path.Combine(Ordner(), DateiName); }
        }

        /// <summary>Die abgelegte Anmeldung dieses PCs.</summary>
        private static string MerkmalPfad
        {
            get { return Path.Combine(Ordner(), "merkmal.json"); }
        }

        /// <summary>Die Ablage des Programms. Ersetzbar, damit die Prüfungen einen eigenen
        /// Ordner nutzen; sonst unverändert.</summary>
        public static Func<string> Ordner = delegate
        {
            // LocalApplicationData is per user and not roaming, so the record, licence and
            // registration stay with this Windows profile on this PC.
            string daten = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string ordner = Path.Combine(daten, "1.wien", "Label Studio");
            // A failure here is ignored; the later reads then report the files as missing, and the
            // writes return false.
            try { Directory.CreateDirectory(ordner); } catch { /* geht nicht? aus */ }
            return ordner;
        };

        // ----- Prüfen

        public sealed class UmschlagDaten
        {
            /// <summary>
            /// Format must equal Umschlag; Payload is the Base64 of the UTF-8 licence JSON, and
            /// Signature is the Base64 RSA signature over exactly those bytes.
            /// </summary>
            public string Format { get; set; }
            public string Payload { get; set; }
            public string Signature { get; set; }
        }

        /// <summary>
        /// The licence payload after its signature has been verified; Type must be Typ or
        /// TypLebenslang, and ValidUntil is a yyyy-MM-dd date that only the yearly type needs.
        /// </summary>
        public sealed class Inhalt
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string Type { get; set; }
            public string Issued { get; set; }
            public string ValidUntil { get; set; }
            public string Nonce { get; set; }
        }

        /// <summary>Die Anmeldung eines PCs: wer die Lizenz hat, für welchen Rechner, bis wann
        /// sie gilt.</summary>
        public sealed class Merkmal
        {
            /// <summary>
            /// The registration payload. Machine must match this PC's hashed ID, Expires bounds the
            /// Licensed phase, and Issued supplies the server clock and the days since contact.
            /// </summary>
            public string Email { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
            public string Machine { get; set; }
            public string Seat { get; set; }
            public string Issued { get; set; }
            public string Expires { get; set; }
            public string LicenseNonce { get; set; }
        }

        /// <summary>
        /// Same shape as UmschlagDaten but tagged with MerkmalFormat. The server's successful reply
        /// is itself this JSON, which is why Verbinden stores the raw response text as the
        /// registration file.
        /// </summary>
        public sealed class MerkmalUmschlag
        {
            public string Format { get; set; }
            public string Payload { get; set; }
            public string Signature { get; set; }
        }

        /// <summary>
        /// Returns false with a short error code and leaves inhalt null on every failure. The steps
        /// run in order: envelope JSON, tag and fields, Base64, signature, payload JSON, type and
        /// email, then expiry. The codes are "empty", "umbruch", "signatur", "inhalt", "datum" and
        /// "abgelaufen", and Fehlertext turns them into messages.
        /// </summary>
        internal static bool PruefenMit(string text, string schluesselXml, out Inhalt inhalt, out string fehler)
        {
            inhalt = null;
            fehler = null;
            if (string.IsNullOrWhiteSpace(text)) { fehler = "empty"; return false; }

            UmschlagDaten huelle;
            try { huelle = Json().Deserialize<UmschlagDaten>(text); }
            catch { fehler = "umbruch"; return false; }
            // A missing tag, payload or signature is reported with the same code as unreadable
            // JSON, so the user sees the generic "not a licence file" text.
            if (huelle == null || huelle.Format != Umschlag || string.IsNullOrEmpty(huelle.Payload) || string.IsNullOrEmpty(huelle.Signature))
            { fehler = "umbruch"; return false; }

            byte[] daten, signatur;
            try
            {
                daten = Convert.FromBase64String(huelle.Payload);
                signatur = Convert.FromBase64String(huelle.Signature);
            }
            catch { fehler = "umbruch"; return false; }

            // The signature is checked over the raw payload bytes before the payload is parsed, so
            // no field of an unsigned payload is ever looked at.
            bool ok = SignaturPruefen(daten, signatur, schluesselXml);
            if (!ok) { fehler = "signatur"; return false; }

            string innen;
            try { innen = Encoding.UTF8.GetString(daten); }
            catch { fehler = "inhalt"; return false; }
            Inhalt i;
            try { i = Json().Deserialize<Inhalt>(innen); }
            catch { fehler = "inhalt"; return false; }
            // Any type other than the two known ones is rejected, so a signed payload of another
            // kind is not accepted as a licence.
            if (i == null || (i.Type != Typ && i.Type != TypLebenslang)) { fehler = "inhalt"; return false; }
            if (i == null || string.IsNullOrEmpty(i.Email)) { fehler = "inhalt"; return false; }

            // Lebenslang läuft NICHT ab – ValidUntil darf dann fehlen.
            if (i.Type == TypLebenslang) { inhalt = i; return true; }

            // Only yearly licences reach this point; they need a ValidUntil in exactly yyyy-MM-dd
            // form, and anything else yields "datum".
            if (string.IsNullOrEmpty(i.ValidUntil)) { fehler = "inhalt"; return false; }
            DateTime bis;
            // AssumeUniversal with AdjustToUniversal gives a UTC midnight value. For example, a
            // ValidUntil of the 10th passes on the 10th in UTC and fails from the 11th, because
            // only dates strictly before today count as expired.
            if (!DateTime.TryParseExact(i.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out bis))
            { fehler = "datum"; return false; }
            // Der letzte Tag ist noch in Ordnung; erst DANACH abgelaufen.
            if (bis.Date < DateTime.UtcNow.Date) { fehler = "abgelaufen"; return false; }

            inhalt = i;
            return true;
        }

        /// <summary>
        /// VerifyData hashes the data with SHA-256 and checks the signature with PKCS#1 v1.5
        /// padding. Any exception, such as unusable key XML, counts as a failed check rather than
        /// an error.
        /// </summary>
        private static bool SignaturPruefen(byte[] daten, byte[] signatur, string schluesselXml)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    RsaHilfe.FromXmlStringInternal(rsa, schluesselXml);
                    return rsa.VerifyData(daten, new SHA256CryptoServiceProvider(), signatur);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Always checks against the built-in key and not against the replaceable Schluessel field.
        /// </summary>
        public static Inhalt Pruefen(string text)
        {
            return Pruefen(text, PublicKeyXml);
        }

        /// <summary>
        /// Throws with the user-facing text for the error code; on success it returns the parsed
        /// payload.
        /// </summary>
        public static Inhalt Pruefen(string text, string schluesselXml)
        {
            Inhalt inhalt; string fehler;
            if (PruefenMit(text, schluesselXml, out inhalt, out fehler)) return inhalt;
            throw new Exception(Fehlertext(fehler));
        }

        /// <summary>
        /// Codes without their own case, such as "empty" and "umbruch", fall to the default text.
        /// </summary>
        internal static string Fehlertext(string fehler)
        {
            switch (fehler)
            {
                case "signatur": return "Diese Lizenzdatei ist nicht von 1.wien unterschrieben oder wurde nachträglich verändert. Sie wird nicht akzeptiert.";
                case "inhalt": return "Diese Lizenzdatei hat nicht die erwartete Form.";
                case "datum": return "Diese Lizenzdatei enthält kein gültiges Ablaufdatum.";
                case "abgelaufen": return "Diese Lizenz ist abgelaufen. Eine neue gibt es auf 1.wien/label-studio.";
                default: return "Diese Datei ist keine Lizenzdatei von 1.ralveNex Studio.";
            }
        }

        /// <summary>Unterschreibt einen Lizenzinhalt mit einem geheimen Schlüssel; das Programm
        /// selbst hat nur den Schlüssel zum Prüfen.</summary>
        internal static string Unterschreiben(Inhalt inhalt, string privatXml)
        {
            // The payload bytes that get signed are exactly the bytes stored as Base64.
            // Verification therefore never depends on serialising the object the same way again.
            string innen = Json().Serialize(inhalt);
            byte[] daten = Encoding.UTF8.GetBytes(innen);
            byte[] signatur;
            using (var rsa = new RSACryptoServiceProvider())
            {
                RsaHilfe.FromXmlStringInternal(rsa, privatXml);
                signatur = rsa.SignData(daten, new SHA256CryptoServiceProvider());
            }
            return Json().Serialize(new UmschlagDaten
            {
                Format = Umschlag,
                Payload = Convert.ToBase64String(daten),
                Signature = Convert.ToBase64String(signatur)
            });
        }

        /// <summary>Eine Zeit aus dem Stempel oder der Antwort. Immer als UTC.</summary>
        internal static bool Zeitpunkt(string text, out DateTime zeit)
        {
            // Accepts any invariant-culture date text. A text without a zone is taken as UTC, and
            // the result is always converted to UTC, so Zeitstempel output round-trips unchanged.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out zeit);
        }

        /// <summary>Liest und prüft die Anmeldung. Der Umschlag ist unterschrieben wie die
        /// Lizenz; der Inhalt trägt die Kennung, und nur wo die übereinstimmt, gilt die Anmeldung.</summary>
        internal static bool MerkmalMit(string text, string schluesselXml, string kennung, out Merkmal merkmal, out string fehler)
        {
            // Error codes are "leer", "umschlag", "signatur", "inhalt" and "fremd". MerkmalLaden
            // treats only "umschlag" and "inhalt" as a damaged file, and Bewerten reacts to
            // "fremd".
            merkmal = null; fehler = null;
            if (string.IsNullOrWhiteSpace(text)) { fehler = "leer"; return false; }

            MerkmalUmschlag huelle;
            try { huelle = Json().Deserialize<MerkmalUmschlag>(text); }
            catch { fehler = "umschlag"; return false; }
            if (huelle == null || huelle.Format != MerkmalFormat
                || string.IsNullOrEmpty(huelle.Payload) || string.IsNullOrEmpty(huelle.Signature))
            { fehler = "umschlag"; return false; }

            byte[] daten, signatur;
            try
            {
                daten = Convert.FromBase64String(huelle.Payload);
                signatur = Convert.FromBase64String(huelle.Signature);
            }
            catch { fehler = "umschlag"; return false; }

            if (!SignaturPruefen(daten, signatur, schluesselXml)) { fehler = "signatur"; return false; }

            Merkmal innen;
            try { innen = Json().Deserialize<Merkmal>(Encoding.UTF8.GetString(daten)); }
            catch { fehler = "inhalt"; return false; }
            // Email, Expires and Machine are required; Name, Seat, Issued and LicenseNonce may be
            // empty.
            if (innen == null || string.IsNullOrEmpty(innen.Email) || string.IsNullOrEmpty(innen.Expires) || string.IsNullOrEmpty(innen.Machine))
            { fehler = "inhalt"; return false; }
            DateTime bis;
            // Expires must parse as a time. The machine check that follows fails with "fremd" for
            // an empty local ID too, so a PC without an ID never has a valid registration.
            if (!Zeitpunkt(innen.Expires, out bis)) { fehler = "inhalt"; return false; }

            // Die Kennung im Inhalt muss zur Kennung dieses PCs passen.
            if (string.IsNullOrEmpty(kennung) || !string.Equals(innen.Machine, kennung, StringComparison.OrdinalIgnoreCase))
            { fehler = "fremd"; return false; }

            merkmal = innen;
            return true;
        }

        /// <summary>
        /// Uses the built-in key, not the replaceable Schluessel field.
        /// </summary>
        public static Merkmal MerkmalPruefen(string text, string kennung)
        {
            return MerkmalPruefen(text, kennung, PublicKeyXml);
        }

        /// <summary>
        /// Throws with the message for the error code; on success it returns the verified
        /// registration.
        /// </summary>
        public static Merkmal MerkmalPruefen(string text, string kennung, string schluesselXml)
        {
            Merkmal merkmal; string fehler;
            if (MerkmalMit(text, schluesselXml, kennung, out merkmal, out fehler)) return merkmal;
            throw new Exception(MerkmalFehlertext(fehler));
        }

        /// <summary>
        /// "leer" and any unknown code fall to the default "no registration" text.
        /// </summary>
        internal static string MerkmalFehlertext(string fehler)
        {
            switch (fehler)
            {
                case "fremd": return "Diese Anmeldung gehört zu einem anderen PC. Eine Jahreslizenz gilt für einen PC – dieser hier muss sich einmal bei 1.wien anmelden.";
                case "signatur": return "Diese Anmeldung ist nicht von 1.wien unterschrieben oder wurde verändert. Sie wird nicht akzeptiert.";
                case "inhalt": return "Diese Anmeldung hat nicht die erwartete Form.";
                case "umschlag": return "Diese Anmeldung ist beschädigt.";
                default: return "Für diesen PC liegt keine Anmeldung bei 1.wien vor.";
            }
        }

        /// <summary>Unterschreibt eine Anmeldung mit einem geheimen Schlüssel; das Programm
        /// selbst hat nur den Schlüssel zum Prüfen.</summary>
        internal static string MerkmalUnterschreiben(Merkmal merkmal, string privatXml)
        {
            // Mirrors Unterschreiben: the signed bytes are the stored payload bytes, wrapped in a
            // MerkmalUmschlag with the registration tag.
            string innen = Json().Serialize(merkmal);
            byte[] daten = Encoding.UTF8.GetBytes(innen);
            byte[] signatur;
            using (var rsa = new RSACryptoServiceProvider())
            {
                RsaHilfe.FromXmlStringInternal(rsa, privatXml);
                signatur = rsa.SignData(daten, new SHA256CryptoServiceProvider());
            }
            return Json().Serialize(new MerkmalUmschlag
            {
                Format = MerkmalFormat,
                Payload = Convert.ToBase64String(daten),
                Signature = Convert.ToBase64String(signatur)
            });
        }

        /// <summary>Ist die Lizenz schon abgelaufen? Eine lebenslange Lizenz läuft nie ab.</summary>
        public static bool LizenzAbgelaufen(Inhalt lizenz, DateTime jetztUtc)
        {
            // A licence with no end date, such as a lifetime licence, a missing one or an
            // unparseable date, never counts as expired here. With an end day of the 10th, a time
            // on the 10th gives false and any time on the 11th gives true.
            DateTime? bis = LizenzBis(lizenz);
            return bis.HasValue && bis.Value < jetztUtc.Date;
        }

        /// <summary>Der letzte Gültigkeitstag der Lizenz; NULL bei lebenslanger Lizenz oder
        /// ohne Datei.</summary>
        public static DateTime? LizenzBis(Inhalt lizenz)
        {
            // The empty-date check comes before the type check, so a lifetime licence returns null
            // whether or not it carries a date.
            if (lizenz == null || string.IsNullOrEmpty(lizenz.ValidUntil)) return null;
            // Lebenslang läuft NICHT ab – es gibt kein Enddatum, von dem gerechnet wird.
            if (lizenz.Type == TypLebenslang) return null;
            DateTime bis;
            if (!DateTime.TryParseExact(lizenz.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out bis))
                return null;
            return bis.Date;
        }

        /// <summary>
        /// Sets Erstkontakt to now, so a licence without a registration falls in the first-contact
        /// allowance at day 0 and counts as Licensed.
        /// </summary>
        public static State Bewerten(DateTime jetztUtc, DateTime testBeginn, Inhalt lizenz)
        {
            return Bewerten(jetztUtc, new Lage
            {
                TestBeginn = testBeginn, Lizenz = lizenz, Erstkontakt = jetztUtc
            });
        }

        /// <summary>
        /// Makes the decision from its inputs alone, in fixed precedence. A verified registration
        /// decides first. A foreign registration caps. A valid licence without registration gets
        /// the first-contact allowance. An expired licence caps. Otherwise the trial days decide.
        /// </summary>
        public static State Bewerten(DateTime jetztUtc, Lage lage)
        {
            // With no Lage, TestBeginn is DateTime's default (year 1), so the trial end lies far
            // in the past and the result is Capped.
            if (lage == null) lage = new Lage();
            var ergebnis = new State
            {
                TestEndet = lage.TestBeginn.Date.AddDays(TrialDays),
                Jetzt = jetztUtc,
                Defekt = lage.Defekt,
                Lebenslang = (lage.Lizenz != null && lage.Lizenz.Type == TypLebenslang)
            };
            // GeladenMitGrund returns no licence for an expired file, so Lage.LizenzAbgelaufen
            // carries that fact. The date check covers a licence passed in directly.
            var abgelaufen = lage.LizenzAbgelaufen || LizenzAbgelaufen(lage.Lizenz, jetztUtc);

            // Anmelden geht nur, wo eine Lizenzdatei da ist.
            ergebnis.AnmeldenMoeglich = (lage.Lizenz != null);

            System.DateTime bis;
            // Only a registration whose Expires parses takes this branch; it returns in every
            // case, so none of the later rules apply to it.
            if (lage.Merkmal != null && Zeitpunkt(lage.Merkmal.Expires, out bis))
            {
                ergebnis.MerkmalBis = bis;
                // The holder's name comes from the registration and falls back to the licence's
                // name when the registration has none.
                ergebnis.Inhaber = string.IsNullOrEmpty(lage.Merkmal.Name) ? (lage.Lizenz == null ? null : lage.Lizenz.Name) : lage.Merkmal.Name;
                ergebnis.Seat = lage.Merkmal.Seat;
                ergebnis.GueltigBis = LizenzBis(lage.Lizenz);
                System.DateTime ausgestellt;
                // Whole days since the registration was issued, rounded toward zero and never
                // negative; an unreadable Issued gives 0.
                ergebnis.TageSeitKontakt = Zeitpunkt(lage.Merkmal.Issued, out ausgestellt)
                    ? Math.Max(0, (int)(jetztUtc - ausgestellt).TotalDays) : 0;
                if (abgelaufen)
                {
                    // An expired licence caps even while the registration itself would still be
                    // valid.
                    ergebnis.Phase = Phase.Capped;
                    ergebnis.capped = true;
                    ergebnis.Grund = "lizenz";
                    ergebnis.VerbindenNoetig = true;
                }
                else if (jetztUtc <= bis)
                {
                    // Up to and including the registration's Expires the PC is fully licensed.
                    ergebnis.Phase = Phase.Licensed;
                }
                else if (jetztUtc < bis.AddDays(GnadeTage))
                {
                    // Nachfrist: noch lizenziert, aber eine neue Anmeldung ist nötig.
                    ergebnis.Phase = Phase.Licensed;
                    // With Expires at noon on day E, any time before noon on day E+7 lands here:
                    // still Licensed, but flagged for reconnection.
                    ergebnis.Gnade = true;
                    ergebnis.Grund = "ablauf";
                    ergebnis.VerbindenNoetig = true;
                }
                else
                {
                    // From GnadeTage days after Expires onward the PC is capped until a new
                    // registration arrives.
                    ergebnis.Phase = Phase.Capped;
                    ergebnis.capped = true;
                    ergebnis.Grund = "ablauf";
                    ergebnis.VerbindenNoetig = true;
                }
                return ergebnis;
            }

            // A registration signed for another PC caps the program, even though a valid licence
            // file may be present.
            if (lage.MerkmalFehler == "fremd")
            {
                ergebnis.Phase = Phase.Capped;
                ergebnis.capped = true;
                ergebnis.Grund = "fremd";
                ergebnis.VerbindenNoetig = true;
                return ergebnis;
            }

            // Covers both "no registration file" and a damaged one, because MerkmalLaden turns
            // damage into "leer".
            if (lage.Lizenz != null && !abgelaufen)
            {
                // Datei vorhanden, noch keine Anmeldung: Kulanz, gezählt ab dem ersten
                // Programmstart mit Lizenz in diesem Profil.
                ergebnis.Inhaber = lage.Lizenz.Name;
                ergebnis.GueltigBis = LizenzBis(lage.Lizenz);
                // Counts calendar days in UTC. With a first contact on day F, day F+30 gives 30
                // and is still Licensed, while day F+31 gives 31 and caps with reason "nie". A
                // missing Erstkontakt counts as 0.
                int tage = lage.Erstkontakt.HasValue
                    ? (int)(jetztUtc.Date - lage.Erstkontakt.Value.Date).TotalDays : 0;
                ergebnis.Erstkontakt = true;
                ergebnis.VerbindenNoetig = true;
                if (tage <= ErstkontaktTage)
                {
                    ergebnis.Phase = Phase.Licensed;
                    ergebnis.Grund = "erstkontakt";
                }
                else
                {
                    ergebnis.Phase = Phase.Capped;
                    ergebnis.capped = true;
                    ergebnis.Grund = "nie";
                }
                return ergebnis;
            }

            // Reached only without a registration. Unlike the registration branch, no reconnect is
            // requested here.
            if (abgelaufen)
            {
                ergebnis.Phase = Phase.Capped;
                ergebnis.capped = true;
                ergebnis.Grund = "lizenz";
                return ergebnis;
            }

            // Calendar days to the trial end. With a start on day D at any hour, TestEndet is
            // midnight of D+7: on D+6 one day remains, and on D+7 the count is 0, which caps.
            int uebrig = (int)(ergebnis.TestEndet.Date - jetztUtc.Date).TotalDays;
            if (uebrig > 0)
            {
                ergebnis.Phase = Phase.Trial;
                ergebnis.TageUebrig = uebrig;
            }
            else
            {
                ergebnis.Phase = Phase.Capped;
                ergebnis.capped = true;
                ergebnis.TageUebrig = 0;
            }
            return ergebnis;
        }

        /// <summary>
        /// Capped still lets the program run, but State limits batches to FreeBatchLimit and
        /// DatenErlaubt turns false.
        /// </summary>
        public enum Phase { Trial, Licensed, Capped }

        // ----- Die Ablage: Stempel, Versatz, Erstkontakt, Merkmal

        internal static Dictionary<string, string> Stand()
        {
            // The read may repair and rewrite the record, so it runs under the same lock as every
            // write.
            lock (StandSchloss)
            {
                return StandLesen();
            }
        }

        /// <summary>Liest den Stand. Fehlt die Datei oder ist sie unstimmig, wird die Sicherung
        /// genommen und der Schaden im Stand vermerkt.</summary>
        private static Dictionary<string, string> StandLesen()
        {
            // A missing file, a locked file and an unreadable one all yield null here; the
            // File.Exists check below tells missing apart from unreadable.
            string text = LangsamLesen(StatusPfad);
            if (text == null)
            {
                var sicherung = Versuchen(LangsamLesen(StatusPfad + SicherungEndung));
                // If there is no backup, or the main file exists but could not be read (for
                // example locked on all three tries), the backup or an empty record is used for
                // this call only. Nothing is rewritten or marked as damaged in that case.
                if (sicherung == null || File.Exists(StatusPfad))
                    return sicherung ?? new Dictionary<string, string>();
                // The main file is truly gone but a backup exists: the backup is restored, written
                // back and marked as "fehlt".
                return Repariert(sicherung, "fehlt", null);
            }
            // A record counts as good only if its JSON parses and all its times, its offset and
            // any stored checksum are consistent.
            var felder = Versuchen(text);
            if (felder != null && !StandUnstimmig(felder)) return felder;

            // A bad main file is copied aside before being overwritten. It is then replaced by the
            // backup, or by an empty record if no usable backup exists.
            string ablage = DefektBeiseite(StatusPfad);
            var ersatz = Versuchen(LangsamLesen(StatusPfad + SicherungEndung));
            return Repariert(ersatz ?? new Dictionary<string, string>(), "beschaedigt", ablage);
        }

        private static Dictionary<string, string> Versuchen(string text)
        {
            // Null text and unparseable JSON both give null, so callers treat a missing file and a
            // broken one alike.
            if (text == null) return null;
            try { return Json().Deserialize<Dictionary<string, string>>(text); }
            catch { return null; }
        }

        /// <summary>Liest eine Datei; ist sie gerade gesperrt, wird bis zu dreimal versucht.</summary>
        private static string LangsamLesen(string pfad)
        {
            // Only errors other than "not found" are retried, with a 25 ms pause after each
            // failure, so at most three reads and 75 ms of waiting.
            for (int versuch = 0; versuch < 3; versuch++)
            {
                try { return File.ReadAllText(pfad); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch { System.Threading.Thread.Sleep(25); }
            }
            return null;
        }

        private static bool StandUnstimmig(Dictionary<string, string> felder)
        {
            // Each of these fields, if present, must parse as a time; absent fields are fine.
            foreach (string schluessel in new[] { "Started", "Erstkontakt", "HoechsteZeit", "Kontakt", "DefektWann" })
            {
                string wert;
                DateTime zeit;
                if (felder.TryGetValue(schluessel, out wert) && !Zeitpunkt(wert, out zeit)) return true;
            }
            string versatzText;
            if (felder.TryGetValue("Versatz", out versatzText))
            {
                long versatz;
                // The offset must be a whole number of seconds within about a hundred years: 100 ×
                // 365 × 86,400 = 3,153,600,000 seconds either way.
                if (!long.TryParse(versatzText, NumberStyles.Integer, CultureInfo.InvariantCulture, out versatz)) return true;
                // Mehr als hundert Jahre Versatz ist kein echter Wert.
                if (versatz > 3153600000L || versatz < -3153600000L) return true;
            }
            // A stored checksum must equal the checksum computed from the other fields, compared
            // byte for byte.
            string summe;
            if (felder.TryGetValue(PruefsummeSchluessel, out summe) && !string.IsNullOrEmpty(summe)
                && !string.Equals(Pruefsumme(felder), summe, StringComparison.Ordinal))
                return true;
            return false;
        }

        internal static string Pruefsumme(Dictionary<string, string> felder)
        {
            // Ordinal sorting makes the hashed text independent of dictionary order. For example,
            // fields Versatz=300 and Started=… always hash as "Started=…\nVersatz=300\n", behind
            // the fixed prefix.
            var sortiert = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var eintrag in felder)
            {
                if (eintrag.Key != PruefsummeSchluessel) sortiert[eintrag.Key] = eintrag.Value;
            }
            var text = new StringBuilder();
            foreach (var eintrag in sortiert)
                text.Append(eintrag.Key).Append('=').Append(eintrag.Value).Append('\n');
            using (var sha = SHA256.Create())
            {
                // The hash covers the fixed prefix plus every key=value line, so changing, adding
                // or removing any field other than the checksum changes the result.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("mitara-label-studio-ablage|" + text));
                var hex = new StringBuilder(64);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>Legt eine beschädigte Datei unter neuem Namen beiseite; gibt diesen Namen zurück.</summary>
        private static string DefektBeiseite(string pfad)
        {
            try
            {
                // The damaged file is copied, not moved, with a UTC stamp down to the second; a
                // second copy within the same second overwrites the first.
                string ziel = pfad + DefektEndung + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                File.Copy(pfad, ziel, true);
                return Path.GetFileName(ziel);
            }
            catch { return null; }
        }

        private static Dictionary<string, string> Repariert(Dictionary<string, string> felder, string art, string ablage)
        {
            // Ersetzt means the restored record had content from the backup. When it is empty, the
            // trial start and earlier contacts are lost, and DefektText says so.
            bool ersetzt = felder.Count > 0;
            // The damage note goes into the record itself, so StandDefekt can report it on later
            // starts.
            DefektNotieren(felder, Path.GetFileName(StatusPfad), art, ersetzt, ablage);
            // A failed write is ignored; the repaired record is still returned, and the next read
            // repeats the repair.
            try { StandSchreiben(felder); }
            catch { /* nächstes Mal */ }
            return felder;
        }

        private static void DefektNotieren(Dictionary<string, string> felder, string datei, string art, bool ersetzt, string ablage)
        {
            // Only one damage note is kept: a newer one overwrites all five fields of an older
            // one.
            felder["Defekt"] = datei;
            felder["DefektArt"] = art;
            felder["DefektWann"] = Zeitstempel(DateTime.UtcNow);
            felder["DefektErsetzt"] = ersetzt ? "ja" : "nein";
            // The copy name is removed when there is none, so no name from an earlier damage
            // remains attached to the new note.
            if (ablage == null) felder.Remove("DefektAblage");
            else felder["DefektAblage"] = ablage;
        }

        private static void StandAendern(Func<Dictionary<string, string>, bool> aendern)
        {
            lock (StandSchloss)
            {
                // Read, change and write happen under one lock, so two concurrent changes cannot
                // overwrite each other's fields. The callback returns false to skip the write when
                // nothing changed.
                var felder = StandLesen();
                if (aendern(felder)) StandSchreiben(felder);
            }
        }

        /// <summary>Schreibt erst den Stand, dann dessen Sicherung.</summary>
        private static void StandSchreiben(Dictionary<string, string> felder)
        {
            // If the record cannot be serialised, nothing is written at all.
            string text;
            try { text = StandText(felder); }
            catch { return; }
            lock (StandSchloss)
            {
                // The backup is written only after the main file succeeded, so the backup never
                // holds a state that the main file lacks.
                if (!AtomarSchreiben(StatusPfad, text)) return;
                AtomarSchreiben(StatusPfad + SicherungEndung, text);
            }
        }

        internal static string StandText(Dictionary<string, string> felder)
        {
            // A copy gets the fresh checksum, so the caller's dictionary is left without the
            // checksum field.
            var kopie = new Dictionary<string, string>(felder, StringComparer.Ordinal);
            kopie[PruefsummeSchluessel] = Pruefsumme(felder);
            return Json().Serialize(kopie);
        }

        /// <summary>Schreibt über eine Zwischendatei und ersetzt dann das Ziel; geht das nicht,
        /// wird direkt geschrieben.</summary>
        internal static bool AtomarSchreiben(string pfad, string text, Encoding kodierung)
        {
            try
            {
                // The new content goes to a ".neu" side file first. File.Replace then swaps it in,
                // so a crash leaves either the old or the new file whole.
                string neu = pfad + ".neu";
                File.WriteAllText(neu, text, kodierung);
                if (File.Exists(pfad)) File.Replace(neu, pfad, null);
                else File.Move(neu, pfad);
                return true;
            }
            catch { /* weiter mit direktem Schreiben */ }
            // After a failed swap the side file is removed, if possible, before falling back to a
            // plain overwrite.
            try { File.Delete(pfad + ".neu"); }
            catch { /* bleibt liegen */ }
            try
            {
                // The plain overwrite is the last resort; false means neither way could write the
                // file.
                File.WriteAllText(pfad, text, kodierung);
                return true;
            }
            catch { return false; }
        }

        private static bool AtomarSchreiben(string pfad, string text)
        {
            // Record files are written as UTF-8 without a byte order mark, while licence and
            // registration files use Encoding.UTF8, which writes one.
            return AtomarSchreiben(pfad, text, new UTF8Encoding(false));
        }

        private static string Zeitstempel(DateTime zeit)
        {
            // Whole seconds in UTC with a trailing Z, which Zeitpunkt reads back as the same UTC
            // instant.
            return zeit.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static DateTime Sekunden(DateTime zeit)
        {
            // Drops everything below one second (10,000,000 ticks) and marks the value as UTC; for
            // example, 12:00:00.75 becomes 12:00:00.
            return new DateTime(zeit.Ticks - zeit.Ticks % 10000000L, DateTimeKind.Utc);
        }

        public static DateTime TestBeginnLaden()
        {
            // The first call stores the current second as the trial start, and every later call
            // returns that stored value without writing.
            DateTime beginn = default(DateTime);
            StandAendern(felder =>
            {
                string text;
                DateTime zeit;
                if (felder.TryGetValue("Started", out text) && Zeitpunkt(text, out zeit))
                {
                    beginn = zeit.ToUniversalTime();
                    return false;
                }
                beginn = Sekunden(DateTime.UtcNow);
                // Stored as text with second precision, so the returned value equals what later
                // reads parse back.
                felder["Started"] = Zeitstempel(beginn);
                return true;
            });
            return beginn;
        }

        /// <summary>Der erste Programmstart mit Lizenzdatei in diesem Profil; ohne Lizenz NULL.</summary>
        public static DateTime? ErstkontaktMerken(bool lizenzDa)
        {
            // Without a licence file, nothing is stored and null is returned, so the first-contact
            // day is fixed by the first start that has a licence.
            if (!lizenzDa) return null;
            DateTime? seit = null;
            StandAendern(felder =>
            {
                string text;
                DateTime zeit;
                if (felder.TryGetValue("Erstkontakt", out text) && Zeitpunkt(text, out zeit))
                {
                    seit = zeit.ToUniversalTime();
                    return false;
                }
                seit = Sekunden(DateTime.UtcNow);
                felder["Erstkontakt"] = Zeitstempel(seit.Value);
                return true;
            });
            return seit;
        }

        /// <summary>Die höchste gesehene Zeit wird nur nach oben geschrieben; eine zurückgestellte
        /// Uhr bringt die Zeit also nicht zurück.</summary>
        public static DateTime BasisMerken(DateTime jetztUtc)
        {
            // Example: if the record holds 10:00:00 and the clock reads 09:30:00, the result is
            // 10:00:00 and nothing is written. At 10:15:00 the record is raised to 10:15:00 and
            // that value is returned.
            DateTime ergebnis = Sekunden(jetztUtc);
            StandAendern(felder =>
            {
                string text;
                DateTime hoechste;
                if (felder.TryGetValue("HoechsteZeit", out text) && Zeitpunkt(text, out hoechste))
                {
                    hoechste = hoechste.ToUniversalTime();
                    if (hoechste > ergebnis)
                    {
                        ergebnis = hoechste;
                        return false;
                    }
                }
                felder["HoechsteZeit"] = Zeitstempel(ergebnis);
                return true;
            });
            return ergebnis;
        }

        private static TimeSpan VersatzLaden()
        {
            string text;
            long sekunden;
            // A missing or unreadable offset counts as zero; the value is a whole number of
            // seconds.
            if (Stand().TryGetValue("Versatz", out text)
                && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out sekunden))
                return TimeSpan.FromSeconds(sekunden);
            return TimeSpan.Zero;
        }

        /// <summary>Die Zeit, mit der gerechnet wird: Systemzeit plus Versatz zum Server,
        /// nie früher als die höchste gesehene Zeit.</summary>
        public static DateTime JetztEffektiv()
        {
            // Applies the server offset first and then the never-backward rule, and records the
            // result as the new highest time when it is later than the stored one.
            return BasisMerken(DateTime.UtcNow + VersatzLaden());
        }

        /// <summary>Richtet die Zeit nach der Serverzeit aus.</summary>
        public static void ZeitRichten(DateTime serverJetzt)
        {
            // Both sides are cut to whole seconds. For example, local 10:00:00 and server 10:05:00
            // store an offset of 300, which JetztEffektiv adds from then on.
            DateTime lokal = Sekunden(DateTime.UtcNow);
            TimeSpan versatz = Sekunden(serverJetzt) - lokal;
            StandAendern(felder =>
            {
                felder["Versatz"] = ((long)versatz.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                // Unlike BasisMerken, this overwrites the highest time unconditionally, so server
                // time replaces the stored value even if that value was later.
                felder["HoechsteZeit"] = Zeitstempel(lokal + versatz);
                return true;
            });
        }

        public static void KontaktMerken(string seat, DateTime jetzt)
        {
            StandAendern(felder =>
            {
                // The contact time is stored to the second; Seat is updated only when the server
                // sent one.
                felder["Kontakt"] = Zeitstempel(Sekunden(jetzt));
                if (!string.IsNullOrEmpty(seat)) felder["Seat"] = seat;
                return true;
            });
        }

        public static DateTime? LetzterKontakt()
        {
            string text;
            DateTime zeit;
            // KontaktFaellig uses this to limit routine contacts to one per day.
            if (Stand().TryGetValue("Kontakt", out text) && Zeitpunkt(text, out zeit))
                return zeit.ToUniversalTime();
            return null;
        }

        /// <summary>Prüft eine Lizenzdatei und legt sie in der Ablage des Programms ab.</summary>
        public static Inhalt Importieren(string text)
        {
            // Checks against the replaceable Schluessel field and stores the original text, not a
            // re-serialised copy, so the signature keeps matching the stored bytes.
            Inhalt inhalt = Pruefen(text, Schluessel);
            if (!AtomarSchreiben(LizenzPfad, text, Encoding.UTF8))
                throw new Exception("Die Lizenzdatei konnte in diesem Benutzerprofil nicht abgelegt werden. Bitte prüfe, ob dort geschrieben werden darf (Rechte und freier Platz).");
            return inhalt;
        }

        internal static Inhalt GeladenMitGrund(out string fehler)
        {
            // Starts as "leer", so a missing or unreadable file reports "leer"; otherwise
            // PruefenMit sets the code, and an expired file returns null with "abgelaufen".
            fehler = "leer";
            try
            {
                string text = File.ReadAllText(LizenzPfad);
                Inhalt inhalt;
                if (PruefenMit(text, Schluessel, out inhalt, out fehler)) return inhalt;
            }
            catch { /* keine Datei */ }
            return null;
        }

        private static Inhalt Geladen()
        {
            string fehler;
            return GeladenMitGrund(out fehler);
        }

        public static string LizenzText()
        {
            // Returns the stored licence file unchecked, or null; Verbinden sends this text to the
            // server word for word.
            try { return File.ReadAllText(LizenzPfad); }
            catch { return null; }
        }

        /// <summary>Lädt die abgelegte Anmeldung. Eine beschädigte wird beiseitegelegt und im
        /// Stand vermerkt.</summary>
        public static Merkmal MerkmalLaden(string kennung, out string fehler)
        {
            // A missing file gives empty text, which MerkmalMit reports as "leer".
            string text = MerkmalRohtext();
            Merkmal merkmal;
            if (MerkmalMit(text, Schluessel, kennung, out merkmal, out fehler)) return merkmal;
            // Only a structurally broken file counts as damage. A bad signature or a registration
            // for another PC stays on disk with its code, and Bewerten caps on "fremd".
            if (!string.IsNullOrWhiteSpace(text) && (fehler == "umschlag" || fehler == "inhalt"))
            {
                MerkmalDefektMelden();
                // After damage is reported, the code becomes "leer", so Bewerten treats the PC as
                // unregistered and uses the licence's first-contact allowance.
                fehler = "leer";
            }
            return null;
        }

        private static void MerkmalDefektMelden()
        {
            // The damaged registration is copied aside and noted in the record before the original
            // is deleted, so a fresh one is fetched on the next contact.
            string ablage = DefektBeiseite(MerkmalPfad);
            StandAendern(felder =>
            {
                DefektNotieren(felder, "merkmal.json", "beschaedigt", false, ablage);
                return true;
            });
            try { File.Delete(MerkmalPfad); }
            catch { /* bleibt liegen */ }
        }

        public static Defekt StandDefekt()
        {
            // Rebuilds the damage note from the record; without a Defekt field there is no damage
            // to report and the result is null.
            var felder = Stand();
            string datei;
            if (!felder.TryGetValue("Defekt", out datei) || string.IsNullOrEmpty(datei)) return null;
            string art;
            if (!felder.TryGetValue("DefektArt", out art) || string.IsNullOrEmpty(art)) art = "beschaedigt";
            string wannText;
            DateTime wann;
            // A missing or unreadable time becomes DateTime.MinValue, which DefektDatum turns into
            // an empty date.
            if (!felder.TryGetValue("DefektWann", out wannText) || !Zeitpunkt(wannText, out wann)) wann = DateTime.MinValue;
            string ersetztText, ablage;
            bool ersetzt = felder.TryGetValue("DefektErsetzt", out ersetztText) && ersetztText == "ja";
            felder.TryGetValue("DefektAblage", out ablage);
            return new Defekt
            {
                Datei = datei,
                Art = art,
                Wann = wann.ToUniversalTime(),
                Ersetzt = ersetzt,
                Ablage = ablage,
                Anmeldung = datei.StartsWith("merkmal", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>Die Vorlage für den Hinweis; {0} ist die Datei, {1} das Datum.</summary>
        public static string DefektText(Defekt defekt, bool anmeldungDa)
        {
            // Returns only a format template; the caller fills {0} with Defekt.Datei and {1} with
            // DefektDatum.
            if (defekt == null) return null;
            if (defekt.Anmeldung)
                return anmeldungDa
                    ? "Die Anmeldung dieses PCs ({0}) war am {1} nicht mehr brauchbar. Sie wurde beim Kontakt mit 1.wien neu geholt."
                    : "Die Anmeldung dieses PCs ({0}) war am {1} nicht mehr brauchbar. Beim nächsten Kontakt mit 1.wien wird sie neu geholt – bis dahin gilt der Zeitraum der Lizenzdatei.";
            if (defekt.Art == "fehlt")
                return "Die Ablage dieses PCs ({0}) fehlte am {1}. Der letzte gute Stand wurde wiederhergestellt – Stempel und Fristen gelten weiter.";
            if (defekt.Ersetzt)
                return "Die Ablage dieses PCs ({0}) war am {1} beschädigt. Der letzte gute Stand wurde wiederhergestellt – Stempel und Fristen gelten weiter.";
            return "Die Ablage dieses PCs ({0}) war am {1} beschädigt, und eine Sicherung gab es nicht. Der Stand wurde neu angelegt: Die Testphase beginnt damit von vorn, und ein früherer Kontakt mit 1.wien ist vergessen.";
        }

        public static string DefektDatum(Defekt defekt)
        {
            // MinValue has zero ticks, so a damage note without a time yields an empty date text.
            if (defekt == null || defekt.Wann.Ticks <= 0L) return "";
            return defekt.Wann.ToLocalTime().ToString("dd.MM.yyyy");
        }

        private static string MerkmalRohtext()
        {
            try { return File.ReadAllText(MerkmalPfad); }
            catch { return null; }
        }

        internal static bool MerkmalAblegen(string text)
        {
            // Stores the text as given; callers pass the signed reply itself.
            return AtomarSchreiben(MerkmalPfad, text, Encoding.UTF8);
        }

        // ----- Öffentlich benutzt

        /// <summary>Der Zustand der Lizenz, wie ihn die Oberfläche sieht.</summary>
        public sealed class State
        {
            public Phase Phase { get; set; }
            public DateTime? GueltigBis { get; set; }
            public DateTime TestEndet { get; set; }
            public int TageUebrig { get; set; }

            // aus dem Merkmal der Anmeldung
            public string Inhaber { get; set; }
            public DateTime? MerkmalBis { get; set; }
            public string Seat { get; set; }
            /// <summary>
            /// Capped reads this field as well as Phase, so setting either one caps the state.
            /// </summary>
            public bool capped;
            /// <summary>
            /// Computed only in the registration branch; every other branch leaves it at 0.
            /// </summary>
            public int TageSeitKontakt { get; set; }          // 0 = heute gesehen
            public bool Gnade { get; set; }                   // Nachfrist läuft noch
            public bool Erstkontakt { get; set; }             // keine Anmeldung, Kulanz
            public string Grund { get; set; }                 // "lizenz" | "ablauf" | "fremd" | "erstkontakt" | "nie"
            public bool VerbindenNoetig { get; set; }
            public bool AnmeldenMoeglich { get; set; }        // ohne Lizenz gilt es nicht
            public bool Lebenslang { get; set; }              // Lifetime: läuft nicht ab
            public DateTime Jetzt { get; set; }               // die Zeit, mit der gerechnet wurde
            public Defekt Defekt { get; set; }                // beschädigte Ablage

            /// <summary>
            /// MaxSerie and Capped follow from the phase and the flag; DatenErlaubt looks at the
            /// phase alone.
            /// </summary>
            public bool Capped { get { return capped || Phase == Phase.Capped; } }
            public bool Licensed { get { return Phase == Phase.Licensed; } }
            public bool DatenErlaubt { get { return Phase != Phase.Capped; } }
            public int MaxSerie { get { return Capped ? FreeBatchLimit : 500; } }
        }

        /// <summary>Alles, was neben der Lizenzdatei über den PC bekannt ist. So bleibt
        /// Bewerten eine reine Funktion.</summary>
        public sealed class Lage
        {
            /// <summary>
            /// Aktuell fills this from the files; tests and the short overload of Bewerten can
            /// build it by hand.
            /// </summary>
            public DateTime TestBeginn { get; set; }
            public Inhalt Lizenz { get; set; }
            public bool LizenzAbgelaufen { get; set; }
            public Merkmal Merkmal { get; set; }
            /// <summary>
            /// The error code from MerkmalLaden; Bewerten acts only on "fremd".
            /// </summary>
            public string MerkmalFehler { get; set; }
            public DateTime? Erstkontakt { get; set; }
            public Defekt Defekt { get; set; }
        }

        /// <summary>Eine beschädigte oder fehlende Datei der Ablage.</summary>
        public sealed class Defekt
        {
            /// <summary>
            /// Datei is the damaged file's name, Art is "fehlt" or "beschaedigt", Ablage is the
            /// name of the copy set aside, and Ersetzt tells whether a backup with content was
            /// restored.
            /// </summary>
            public string Datei { get; set; }
            public string Art { get; set; }
            public DateTime Wann { get; set; }
            public bool Ersetzt { get; set; }
            public string Ablage { get; set; }
            public bool Anmeldung { get; set; }
        }

        /// <summary>Ein WebClient mit fester Wartezeit.</summary>
        private sealed class Frist : System.Net.WebClient
        {
            /// <summary>
            /// Timeout in milliseconds, 15 seconds, applied to every request this client makes.
            /// </summary>
            public int Dauer = 15000;

            protected override System.Net.WebRequest GetWebRequest(Uri adresse)
            {
                var anfrage = base.GetWebRequest(adresse);
                // Only a created request gets the timeout; a null request is passed through
                // unchanged.
                if (anfrage != null) anfrage.Timeout = Dauer;
                return anfrage;
            }
        }

        /// <summary>Die Antwort des Servers: entweder eine Anmeldung oder ein Hindernis.</summary>
        public sealed class Antwort
        {
            /// <summary>
            /// Exactly one of the two is set: AntwortLesen returns either an obstacle code or a
            /// verified registration, and throws otherwise.
            /// </summary>
            public Merkmal Merkmal { get; set; }
            public string Hindernis { get; set; }
        }

        public static State Aktuell()
        {
            var lage = new Lage();
            string grund;
            lage.Lizenz = GeladenMitGrund(out grund);
            // Separates "expired licence" from "no licence", because GeladenMitGrund returns null
            // for both.
            lage.LizenzAbgelaufen = (lage.Lizenz == null && grund == "abgelaufen");
            string kennung = "";
            // A failure to read the machine ID leaves an empty ID, which makes any stored
            // registration fail as "fremd".
            try { kennung = License.GeraeteKennung(); }
            catch { /* ohne Kennung gibt es kein Merkmal */ }
            // The effective time is fixed before the record is read further, so every later step
            // and Bewerten work with the same instant.
            DateTime jetzt = JetztEffektiv();
            string merkmalGrund;
            var merkmal = MerkmalLaden(kennung, out merkmalGrund);
            lage.Merkmal = merkmal;
            lage.MerkmalFehler = merkmalGrund;
            // Stores the first-contact day on the first start that finds a valid licence.
            lage.Erstkontakt = ErstkontaktMerken(lage.Lizenz != null);
            lage.TestBeginn = TestBeginnLaden();
            // Read last, so a damage note written by MerkmalLaden or by the record repair earlier
            // in this call is included.
            lage.Defekt = StandDefekt();
            return Bewerten(jetzt, lage);
        }

        /// <summary>Liegt überhaupt eine Datei im Programmordner?</summary>
        public static bool LizenzVorhanden()
        {
            // Only tests whether the file exists, not whether it is valid; KontaktFaellig relies
            // on this.
            try { return File.Exists(LizenzPfad); }
            catch { return false; }
        }

        /// <summary>Eine Kennung der MASCHINE, nicht des Benutzers: Die Lizenz gilt für den PC,
        /// nicht für den Anmeldenamen.</summary>
        public static string GeraeteKennung()
        {
            string guid = null;
            // Die Kennung liegt unter HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography
            // (Wert MachineGuid); zuerst in der 64-Bit-Ansicht gelesen.
            try
            {
                // The 64-bit registry view is opened first because a 32-bit process would
                // otherwise be redirected to the WOW64 view, which may lack the value.
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var rueck = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (rueck != null) guid = rueck.GetValue("MachineGuid") as string;
            }
            catch { /* weiter mit der Standardansicht */ }
            if (string.IsNullOrWhiteSpace(guid))
            {
                try
                {
                    using (var rueck = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (rueck != null) guid = rueck.GetValue("MachineGuid") as string;
                }
                catch { /* kein Zugriff (selten): weiter zum Namen */ }
            }
            // Fallback to the computer name, so an ID always exists; it changes if the PC is
            // renamed.
            if (string.IsNullOrWhiteSpace(guid)) guid = "name:" + Environment.MachineName; // Notfall: nicht starr, aber vorhanden
            using (var sha = SHA256.Create())
            {
                // Trimming and lower-casing make the ID independent of case and spaces. The fixed
                // prefix keeps the hash specific to this program.
                var eintrag = Encoding.UTF8.GetBytes("mitara-label-studio|" + guid.Trim().ToLowerInvariant());
                var hash = sha.ComputeHash(eintrag);
                var kennung = new StringBuilder(32);
                // Only the first 16 of the 32 hash bytes are used, giving 32 hex characters.
                for (int im = 0; im < 16; im++) kennung.Append(hash[im].ToString("x2"));
                return kennung.ToString();
            }
        }

        /// <summary>Der Körper einer Fehlantwort (Wartung, Gesperrt, «Zu oft» kommen mit
        /// einem Fehlstatus zurück und zählen dennoch als Antwort).</summary>
        internal static string KoerperAusAusnahme(Exception fehler)
        {
            var weblich = fehler as System.Net.WebException;
            // Only a WebException that carries a response has a body; anything else gives null,
            // and Senden then rethrows.
            if (weblich == null || weblich.Response == null) return null;
            try
            {
                using (var stream = weblich.Response.GetResponseStream())
                    if (stream != null)
                        using (var lesen = new StreamReader(stream, Encoding.UTF8))
                            return lesen.ReadToEnd();
            }
            catch { /* kein Körper; weiter mit der Fehlersicht */ }
            return null;
        }


        /// <summary>Der Antrag an den Server: Die Lizenzdatei im Wortlaut, die Kennung dieses
        /// PCs und die Programmversion.</summary>
        internal static string MerkmalAnfrage(string lizenzText, string kennung)
        {
            // The licence text is embedded as a JSON string value, so the server receives it
            // verbatim together with the machine ID and a three-part program version.
            return Json().Serialize(new Dictionary<string, string>
            {
                {"Format", "mitara-activate"},
                {"License", lizenzText},
                {"Machine", kennung},
                {"Version", typeof(License).Assembly.GetName().Version.ToString(3)}
            });
        }

        /// <summary>Erklärung je Hindernis, das der Server meldet.</summary>
        public static string HindernisText(string hindernis)
        {
            // Maps the server's obstacle codes to user messages; an unknown code gives null, so
            // callers must supply their own text.
            switch (hindernis)
            {
                case "seat": return "Diese Lizenz ist bereits auf einem anderen PC angemeldet. Eine Jahreslizenz gilt für einen PC – schreibe uns an 1@1.wien, wenn der PC getauscht wurde oder ein zweiter dazukommt.";
                case "gesperrt": return "Diese Lizenz ist bei 1.wien gesperrt. Bitte melde dich an 1@1.wien – dort steht, warum.";
                case "unbekannt": return "1.wien kennt diese Lizenzdatei nicht. Bitte lade sie erneut – du bekommst sie mit dem Knopf „Lizenz erneut zusenden“ noch einmal per E-Mail.";
                case "abgelaufen": return "Die Lizenzdatei ist abgelaufen. Eine neue Jahreslizenz gibt es auf 1.wien/label-studio.";
                case "wartung": return "1.wien ist gerade nicht erreichbar (Wartung). Das Programm arbeitet weiter – bitte später noch einmal anmelden.";
                case "zu oft": return "Es waren zu viele Anmeldeversuche in kurzer Zeit. Bitte in einer Stunde noch einmal anmelden – bis dahin arbeitet das Programm weiter wie gewohnt.";
                case "ablage": return "1.wien konnte die Anmeldung gerade nicht ablegen. Bitte später noch einmal anmelden – bis dahin arbeitet das Programm weiter wie gewohnt. Bleibt es dabei, schreibe an 1@1.wien.";
                case "schluessel":
                case "unterschrift": return "1.wien konnte die Anmeldung gerade nicht ausstellen. Bitte melde dich an 1@1.wien – dort sieht man, was los ist.";
                case "kennung": return "Dieser PC liess sich nicht kennzeichnen, deshalb gibt es keine Anmeldung. Bitte melde dich an 1@1.wien.";
                case "lizenz": return "Diese Lizenzdatei hat 1.wien nicht angenommen. Bitte lade sie mit dem Knopf „Lizenz erneut zusenden“ noch einmal – oder schreibe an 1@1.wien.";
                default: return null;
            }
        }

        /// <summary>Liest die Antwort: Ein Hindernis zählt, mit oder ohne Fehlstatus; sonst muss
        /// eine gültige, unterschriebene Anmeldung für diesen PC kommen.</summary>
        internal static Antwort AntwortLesen(string json, string kennung, string schluesselXml)
        {
            var antwort = new Antwort();
            Dictionary<string, object> roh = null;
            // A reply that is not a JSON object is treated as unreadable and throws; no
            // registration is assumed.
            try { roh = Json().Deserialize<Dictionary<string, object>>(json); }
            catch { /* gar nicht lesbar – dann gibt es KEINE Anmeldung */ }
            if (roh == null) throw new Exception("Die Antwort von 1.wien ist nicht lesbar.");
            object hindernisWert;
            // An obstacle field takes precedence over everything else in the reply, so no
            // signature is checked for it.
            if (roh.TryGetValue("Hindernis", out hindernisWert) && hindernisWert != null && !string.IsNullOrEmpty(Convert.ToString(hindernisWert)))
            {
                antwort.Hindernis = Convert.ToString(hindernisWert);
                return antwort;
            }
            Merkmal merkmal; string fehler;
            // The whole reply is checked as a registration envelope, including the match with this
            // PC's ID, and a failure throws with the registration message.
            if (!MerkmalMit(json, schluesselXml, kennung, out merkmal, out fehler))
                throw new Exception(MerkmalFehlertext(fehler));
            antwort.Merkmal = merkmal;
            return antwort;
        }

        /// <summary>Holt die Anmeldung zur Lizenzdatei vom Server.</summary>
        public static Antwort Verbinden(string lizenzText, string kennung)
        {
            return Verbinden(lizenzText, kennung, Schluessel);
        }

        /// <summary>Wie <see cref="Verbinden(string, string)"/>, aber mit eigenem Schlüssel.</summary>
        internal static Antwort Verbinden(string lizenzText, string kennung, string schluesselXml)
        {
            // Both checks run before any network access, so a missing licence or ID never reaches
            // the server.
            if (string.IsNullOrWhiteSpace(lizenzText))
                throw new Exception("Ohne Lizenzdatei gibt es nichts anzumelden.");
            if (string.IsNullOrEmpty(kennung))
                throw new Exception("Dieser PC liess sich nicht kennzeichnen. Die Anmeldung wird nicht versucht.");
            // Senden may be replaced, so the request and reply can be provided without a network
            // connection.
            var antwort = Senden(MerkmalAnfrage(lizenzText, kennung));
            var ergebnis = AntwortLesen(antwort, kennung, schluesselXml);
            if (ergebnis.Merkmal != null)
            {
                DateTime zeit;
                // The clock offset is taken from the registration's Issued time before anything
                // else, so the contact time recorded below already uses server time.
                if (Zeitpunkt(ergebnis.Merkmal.Issued, out zeit)) ZeitRichten(zeit);
                // Nur wenn die Antwort nicht abgelegt werden kann, ist die Anmeldung misslungen.
                if (!MerkmalAblegen(antwort))
                {
                    // A registration that arrived but could not be stored counts as failed, and no
                    // contact is recorded.
                    throw new Exception("Die Anmeldung von 1.wien ist angekommen, liess sich auf diesem PC aber nicht ablegen. Bitte prüfe, ob im Benutzerprofil geschrieben werden darf (Rechte und freier Platz).");
                }
                // Only a stored registration updates the last contact and seat; an obstacle reply
                // leaves the record unchanged.
                KontaktMerken(ergebnis.Merkmal.Seat, JetztEffektiv());
            }
            return ergebnis;
        }

        /// <summary>Soll jetzt angefragt werden? Nur mit Lizenzdatei; dann wenn keine oder eine
        /// fremde Anmeldung da ist, in der Nachfrist, oder sonst höchstens einmal am Tag.</summary>
        public static bool KontaktFaellig(DateTime jetztUtc, State zustand)
        {
            // Without a state or a licence file on disk, the server is never contacted.
            if (zustand == null || !LizenzVorhanden()) return false;
            // With no valid registration, a contact is always due.
            if (!zustand.MerkmalBis.HasValue) return true;          // noch nie gesehen
            // A registration for another PC, or an expired first-contact allowance, requests a
            // contact on every check.
            if (zustand.Grund == "fremd" || zustand.Grund == "nie") return true;
            if (zustand.Gnade) return true;                        // Nachfrist läuft
            var zuletzt = LetzterKontakt();
            if (!zuletzt.HasValue) return true;
            // Otherwise one day must pass since the last recorded contact; for example, a contact
            // at 10:00 allows the next one from 10:00 the following day.
            return (jetztUtc - zuletzt.Value).TotalDays >= 1;      // einmal am Tag genügt reichlich
        }

        /// <summary>Das Merkmal verwerfen, damit es neu geholt wird.</summary>
        internal static void MerkmalVergessen()
        {
            // After deletion, Bewerten sees no registration and KontaktFaellig asks for a new one
            // on the next check.
            try { File.Delete(MerkmalPfad); }
            catch { /* nicht da */ }
        }

        // Der öffentliche Schlüssel reicht, um eine Datei zu prüfen.
        public static string Schluessel = PublicKeyXml;
    }
}
