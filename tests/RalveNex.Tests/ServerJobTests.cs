/*
 * Checks the signed envelopes for updates, the printer help catalogue and licences, using an RSA
 * key pair generated once for the class. Each envelope is JSON with a base64 payload and a
 * signature. The tests sign with the private key and read back with the public key, then change
 * the payload, the key or the signature to provoke a refusal. LicenceTests redirects
 * License.Ordner and License.Senden, so licence state lives in a fresh temporary folder and no
 * request goes over the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace RalveNex.Tests
{
    /// <summary>Update and catalogue envelopes, signed with a key pair made here; no network.</summary>
    public class SignedEnvelopeTests
    {
        /// <summary>
        /// Both keys are XML strings taken from the same 2048-bit pair and are shared by every test
        /// in the class.
        /// </summary>
        static readonly string privateKey, publicKey;

        static SignedEnvelopeTests()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                privateKey = rsa.ToXmlString(true);
                publicKey = rsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// Decodes the payload, replaces 2.5 with 9.5 and encodes it again while keeping the old
        /// signature, so the signature no longer matches the payload.
        /// </summary>
        static string Altered(string envelope)
        {
            var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(envelope);
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(fields["Payload"]));
            fields["Payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("2.5", "9.5")));
            return new JavaScriptSerializer().Serialize(fields);
        }

        [Fact]
        public void UpdateEnvelopeIsReadAndComparedOnlyWhenSigned()
        {
            string envelope = Updater.Unterschreiben(new Updater.Info { Version = "2.5", Url = "https://1.wien/setup.exe" }, privateKey);

            // Zahl is the parsed version. The two-part 2.5 is newer than 2.4.9 but not newer than
            // 2.5.0.
            Assert.Equal(new Version(2, 5), Updater.Parse(envelope, publicKey).Zahl);
            Assert.True(Updater.NewerThan(envelope, "2.4.9", publicKey));
            Assert.False(Updater.NewerThan(envelope, "2.5.0", publicKey));
            Assert.Contains("keine gültige Unterschrift", Assert.ThrowsAny<Exception>(() => Updater.Parse(Altered(envelope), publicKey)).Message);
            // Without a key argument, Parse checks against a key other than the test pair, so the
            // same envelope is refused.
            Assert.Contains("keine gültige Unterschrift", Assert.ThrowsAny<Exception>(() => Updater.Parse(envelope)).Message);
            Assert.Contains("nicht unterschrieben", Assert.ThrowsAny<Exception>(() => Updater.Parse("{\"Format\":\"mitara-version\",\"Payload\":\"e30=\"}", publicKey)).Message);
        }

        [Fact]
        public void DownloadNamesTheFileOfATwoPartVersion()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ralvenex-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Nothing listens on port 1 of this machine: the download gets as far as the connection.
                var info = new Updater.Info { Version = "2.5", Url = "https://127.0.0.1:1/setup.exe" };
                // The call must end in a WebException. Nothing done before connecting, for the
                // two-part version 2.5 and a folder that does not exist yet, may throw first.
                Assert.IsAssignableFrom<WebException>(Assert.ThrowsAny<Exception>(() => Updater.Download(info, folder, null)));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        [Fact]
        public void CatalogueIsReadOnlyWhenSignedAndKeepsHttpsEntries()
        {
            // One entry links over https and one over http.
            var catalogue = new PrinterHelp.Katalog
            {
                Version = 2,
                Printers = new List<PrinterHelp.Eintrag>
                {
                    new PrinterHelp.Eintrag { Match = "Acme", Name = "Acme", Url = "https://acme.example/treiber" },
                    new PrinterHelp.Eintrag { Match = "Alt", Name = "Alt", Url = "http://alt.example/" }
                }
            };
            string envelope = PrinterHelp.Unterschreiben(catalogue, privateKey);

            PrinterHelp.Katalog read = PrinterHelp.Lesen(envelope, publicKey);
            // Only the https entry is kept after reading.
            Assert.Equal("Acme", Assert.Single(read.Printers).Name);
            // The built-in update key does not match the test signature.
            Assert.Contains("nicht von 1.wien unterschrieben", Assert.ThrowsAny<Exception>(() => PrinterHelp.Lesen(envelope, Updater.UpdatePublicKeyXml)).Message);
            catalogue.Printers.RemoveAt(0);
            // Once the https entry is removed, the one http entry left is dropped too, and the
            // catalogue is refused as incomplete.
            Assert.Contains("unvollständig", Assert.ThrowsAny<Exception>(() => PrinterHelp.Lesen(PrinterHelp.Unterschreiben(catalogue, privateKey), publicKey)).Message);
        }

        [Fact]
        public void DeviceFindsItsEntryByIdVendorNameAndGenericLast()
        {
            var catalogue = new PrinterHelp.Katalog
            {
                Printers = PrinterHelp.Eingebaut(),
                VendorNames = new Dictionary<string, string> { { "VID_0A5F", "Zebra" } }
            };
            // An entry for a full vendor and product id is put in front of the built-in entries.
            catalogue.Printers.Insert(0, new PrinterHelp.Eintrag { Match = "VID_1203&PID_0230", Name = "TSC TE200", Url = "https://tsc.example/" });

            // The id inside the device path is matched regardless of case.
            Assert.Equal("TSC TE200", PrinterHelp.GeraetZuordnen(catalogue, @"USB\vid_1203&pid_0230\5&1", "Drucker").Name);
            // An unknown product of a vendor id listed in VendorNames falls back to that vendor's
            // entry.
            Assert.Equal("Zebra", PrinterHelp.GeraetZuordnen(catalogue, @"USB\VID_0A5F&PID_0001\1", "Unbekannt").Name);
            // An unknown vendor id falls back to matching the printer name.
            Assert.Equal("Brother", PrinterHelp.GeraetZuordnen(catalogue, @"USB\VID_9999&PID_0001\1", "Brother QL-700").Name);
            // A vague name never ends on the generic entry; only the whole id may.
            Assert.Null(PrinterHelp.GeraetZuordnen(catalogue, @"USB\VID_9999&PID_0001\1", "Generic Drucker"));
            // This device id reaches the generic text driver entry even with a null name.
            Assert.Equal("Allgemeiner Texttreiber", PrinterHelp.GeraetZuordnen(catalogue, @"SWD\PRINTENUM\Generic", null).Name);
            Assert.Equal("Zebra (ZPL)", PrinterHelp.FindenIn(catalogue, "Label ZPL 203dpi").Name);
            Assert.Null(PrinterHelp.FindenIn(catalogue, " "));
        }
    }

    /// <summary>The licence jobs as far as they run without a licence: the trial and the refusals.</summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so licence files never carry over between tests.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ralvenex-licence-" + Guid.NewGuid().ToString("N"));
        readonly Func<string> ordner = License.Ordner;
        readonly Func<string, string> senden = License.Senden;

        public LicenceTests()
        {
            Directory.CreateDirectory(folder);
            // License reads its folder through this static delegate. Dispose puts back both saved
            // delegates and deletes the folder.
            License.Ordner = () => folder;
        }

        public void Dispose()
        {
            License.Ordner = ordner;
            License.Senden = senden;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FirstStartGivesTheTrialWithItsDays()
        {
            License.State state = License.Aktuell();
            Assert.Equal(License.Phase.Trial, state.Phase);
            // On a first start in an empty folder, all trial days are still left.
            Assert.Equal(License.TrialDays, state.TageUebrig);
            Assert.True(state.DatenErlaubt);
            Assert.False(state.AnmeldenMoeglich);
            // A second call in the same folder still reports the trial.
            Assert.Equal(License.Phase.Trial, License.Aktuell().Phase);
        }

        [Fact]
        public void TrialEndsAfterItsDaysAndCaps()
        {
            // The trial starts at 18:00 UTC, and six days later one day is left. Midnight of the
            // date seven days on, only six and a quarter days after the start, is already capped,
            // so the end follows the calendar date and not the elapsed hours.
            DateTime start = new DateTime(2026, 3, 1, 18, 0, 0, DateTimeKind.Utc);
            Assert.Equal(1, License.Bewerten(start.AddDays(6), start, null).TageUebrig);
            License.State over = License.Bewerten(start.AddDays(7).Date, start, null);
            Assert.Equal(License.Phase.Capped, over.Phase);
            Assert.False(over.DatenErlaubt);
            // Once capped, data is no longer allowed and series are limited to FreeBatchLimit.
            Assert.Equal(License.FreeBatchLimit, over.MaxSerie);
        }

        [Fact]
        public void UnsignedOrForeignSignedLicenceIsRefused()
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Type\":\"Lifetime\",\"Email\":\"a@b.example\",\"Name\":\"A\"}"));
            string unsigned = "{\"Format\":\"1.wien-license\",\"Payload\":\"" + payload + "\"}";
            string badSignature = "{\"Format\":\"1.wien-license\",\"Payload\":\"" + payload + "\",\"Signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";

            // Three inputs are each refused with a plain Exception, and none is stored: an empty
            // text, an unsigned envelope, and one whose signature has the right length but does
            // not match.
            foreach (string text in new[] { "", unsigned, badSignature })
            {
                Exception ex = Assert.ThrowsAny<Exception>(() => License.Importieren(text));
                Assert.Equal(typeof(Exception), ex.GetType());
            }
            Assert.False(License.LizenzVorhanden());
            Assert.Equal(License.Phase.Trial, License.Aktuell().Phase);
        }

        [Fact]
        public void ConnectReturnsTheServersObstacleAndStoresNothing()
        {
            string sent = null;
            // Replaces the network call: it records the request and answers with an obstacle.
            License.Senden = anfrage => { sent = anfrage; return "{\"Hindernis\":\"unbekannt\"}"; };

            License.Antwort answer = License.Verbinden("Lizenztext", "kennung-1");

            Assert.Equal("unbekannt", answer.Hindernis);
            Assert.Null(answer.Merkmal);
            Assert.NotNull(License.HindernisText(answer.Hindernis));
            // The request is JSON carrying the format, the licence text and the machine id.
            var request = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(sent);
            Assert.Equal("mitara-activate", request["Format"]);
            Assert.Equal("Lizenztext", request["License"]);
            Assert.Equal("kennung-1", request["Machine"]);
            // An obstacle answer stores neither the feature file nor a contact time.
            Assert.False(File.Exists(Path.Combine(folder, "merkmal.json")));
            Assert.Null(License.LetzterKontakt());

            // A blank licence text is refused.
            Assert.ThrowsAny<Exception>(() => License.Verbinden(" ", "kennung-1"));
            License.Senden = request2 => "kein JSON";
            // An answer that is not JSON gives a readable message.
            Assert.Equal("Die Antwort von 1.wien ist nicht lesbar.", Assert.ThrowsAny<Exception>(() => License.Verbinden("Lizenztext", "kennung-1")).Message);
        }
    }
}
