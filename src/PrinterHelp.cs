/*
 * Finds label printers that Windows lists without a working driver and maps each one to a catalog
 * entry whose manufacturer page can be opened. Device discovery walks the Configuration Manager
 * enumerators and keeps only those a printer can hang under. From these it collects present
 * devices whose devnode reports a failed start or a missing driver, and installed printer names
 * with generic or unknown driver markers serve as a fallback. All matching goes through the shared
 * static Geladen catalog, which starts as the built-in list. Aktualisieren replaces it with a
 * downloaded, RSA-signed catalog, or resets it to the built-in list on any failure, so call
 * Aktualisieren before GeraeteOhneTreiber if downloaded entries should count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace RalveNex
{
    /// <summary>Der Druckertreiber-Katalog - unterschrieben veroeffentlicht. Enthaelt Hersteller-Muster, ihren Namen und die
    /// Hersteller-Seite. Laeuft nichts, wird der eingebaute Katalog weitergenutzt.</summary>
    public static class PrinterHelp
    {
        /// <summary>Wo der Katalog liegt. Ohne www.</summary>
        public const string KatalogUrl = "https://1.wien/downloads/label-studio/printers.json";

        /// <summary>Das Format des Umschlags.</summary>
        public const string UmschlagFormat = "mitara-printers";

        /// <summary>Wohin "Hilfe" den Benutzer schickt. Ohne www.</summary>
        public const string HilfeUrl = "https://1.wien/label-studio/faq-druck/";

        /// <summary>
        /// Return code and devnode status and problem values checked in Geraete: a device is kept
        /// as a problem device only when the DN_HAS_PROBLEM bit is set and the problem is a failed
        /// start or a missing driver.
        /// </summary>
        private const uint CR_SUCCESS = 0;
        private const uint DN_HAS_PROBLEM = 0x00000400;
        private const uint CM_PROB_FAILED_START = 0x0000000A;
        private const uint CM_PROB_NO_DRIVER = 0x0000001C;
        /// <summary>
        /// Flags for SetupDiGetClassDevs so that only devices currently present are listed, across
        /// every setup class instead of one class GUID.
        /// </summary>
        private const int DIGCF_PRESENT = 0x00000002;
        private const int DIGCF_ALLCLASSES = 0x00000004;

        /// <summary>
        /// The device ID buffer in Geraete gets one extra character on top of this length for the
        /// terminating null.
        /// </summary>
        private const int MAX_DEVICE_ID_LEN = 200;

        /// <summary>
        /// Property codes passed to SetupDiGetDeviceRegistryProperty through Eigenschaft: the
        /// friendly name is tried first, then the device description.
        /// </summary>
        private const uint SPDRP_DEVICEDESC = 0;
        private const uint SPDRP_FRIENDLYNAME = 12;
        /// <summary>
        /// Sequential layout mirrors the native SP_DEVINFO_DATA, so the field order must stay as it
        /// is for the setupapi calls to fill it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int Size;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr parent, int flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA data);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA data, uint eigenschaft, out uint art, byte[] puffer, uint pufferGroesse, out uint noetig);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID(uint devInst, System.Text.StringBuilder buffer, uint bufferLen, uint flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_Status(out uint status, out uint problemNumber, uint devInst, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Enumerate_Enumerators(uint index, System.Text.StringBuilder name, ref uint nameLength, uint flags);

        /// <summary>
        /// Size written into SP_DEVINFO_DATA.Size before each SetupDiEnumDeviceInfo call. Because
        /// of the IntPtr field and alignment it is 28 bytes in a 32-bit process and 32 in a 64-bit
        /// one, so it is measured rather than hard-coded.
        /// </summary>
        internal static int StrukturGroesse => Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

        /// <summary>
        /// One catalog row: Match is searched case-insensitively as a substring of a device name or
        /// ID, Name is the manufacturer label used for de-duplication, and Url is the page opened
        /// for the user.
        /// </summary>
        public sealed class Eintrag
        {
            public string Match { get; set; }
            public string Name { get; set; }
            public string Url { get; set; }
        }

        public sealed class Katalog
        {
            public int Version { get; set; }
            public List<Eintrag> Printers { get; set; }

            /// <summary>USB-Vendor-Kennung (die ersten acht Zeichen einer VID_xxxx&amp;PID_yyyy-Kennung) auf den Namen des Herstellers.</summary>
            public Dictionary<string, string> VendorNames { get; set; }
        }

        /// <summary>
        /// Signed wrapper as sent by the server: Format must equal UmschlagFormat, Payload is
        /// Base64 of the UTF-8 catalog JSON, and Signature is Base64 of the RSA signature over
        /// exactly those payload bytes.
        /// </summary>
        private sealed class Umschlag
        {
            public string Format { get; set; }
            public string Payload { get; set; }
            public string Signature { get; set; }
        }

        /// <summary>
        /// WebClient has no timeout setting of its own, so the request is intercepted here and
        /// limited to 5000 ms, keeping Aktualisieren from hanging on a dead connection.
        /// </summary>
        private sealed class KatalogClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri adresse)
            {
                var anfrage = base.GetWebRequest(adresse);
                if (anfrage != null) anfrage.Timeout = 5000;
                return anfrage;
            }
        }

        /// <summary>Der zuletzt geltende Katalog. Laeuft nichts, wird der eingebaute Katalog genutzt.</summary>
        public static Katalog Geladen = new Katalog { Version = 1, Printers = Eingebaut() };

        /// <summary>Sagt, ob beim letzten Ladevorgang der Katalog vom Server gelesen wurde.</summary>
        public static bool AusDemNetz;

        /// <summary>Die Hilfeseite im Browser oeffnen.</summary>
        public static void HilfeOeffnen() => SeiteOeffnen(new Eintrag { Url = HilfeUrl, Name = "1.wien" });

        /// <summary>Liefert die Eintraege des zuletzt geltenden Katalogs. Ist keiner geladen worden, werden die eingebauten verwendet.</summary>
        public static List<Eintrag> Alle() => Geladen != null && Geladen.Printers != null && Geladen.Printers.Count > 0 ? Geladen.Printers : Eingebaut();

        /// <summary>Der eingebaute Katalog.</summary>
        public static List<Eintrag> Eingebaut()
        {
            // A new list is built on every call, so callers may change the returned list without
            // touching later fallbacks. Order matters because FindenIn takes the first hit, and
            // the catch-all Generic entry stands last so that any maker entry wins over it.
            return new List<Eintrag> {
                new Eintrag { Match = "HotLabel", Name = "HotLabel", Url = "https://www.hotlabel.com/support/" },
                new Eintrag { Match = "Xprinter", Name = "Xprinter", Url = "https://www.xprintertech.com/support-download/" },
                new Eintrag { Match = "Zebra", Name = "Zebra", Url = "https://www.zebra.com/us/en/support-downloads.html" },
                new Eintrag { Match = "ZPL", Name = "Zebra (ZPL)", Url = "https://www.zebra.com/us/en/support-downloads.html" },
                new Eintrag { Match = "DYMO", Name = "DYMO", Url = "https://www.dymo.com/support/support-center.html" },
                new Eintrag { Match = "Brother", Name = "Brother", Url = "https://support.brother.com/" },
                new Eintrag { Match = "TSC", Name = "TSC", Url = "https://www.tscprinters.com/cms/support/index/country/hq" },
                new Eintrag { Match = "GODEX", Name = "GODEX", Url = "https://www.godex.com/" },
                new Eintrag { Match = "Rollo", Name = "Rollo", Url = "https://www.rollo.com/pages/help-center" },
                new Eintrag { Match = "MUNBYN", Name = "MUNBYN", Url = "https://www.munbyn.com/pages/support" },
                new Eintrag { Match = "iDPRT", Name = "iDPRT", Url = "https://www.idprt.com/support/" },
                new Eintrag { Match = "Generic", Name = "Allgemeiner Texttreiber", Url = "https://1.wien/label-studio/treiber/" }
            };
        }

        /// <summary>Die Namen installierter Drucker, die auf einem allgemeinen oder unbekannten Treiber laufen.</summary>
        public static List<string> NamenOhneTreiber()
        {
            var gefunden = new List<string>();
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                // Virtual printers are skipped before the marker test, so they are never reported
                // even if their names contain one of the markers.
                if (Array.Exists(new[] { "Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax" }, f => name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue; // virtuell, nie ein Problem
                // Matching is by substring in the printer name, not in the driver name; the break
                // adds each printer at most once even if it carries several markers.
                foreach (string f in new[] { "unspecified", "generic / text", "unbekannt", "unbestimmt" })
                    if (name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) { gefunden.Add(name); break; }
            }
            return gefunden;
        }

        /// <summary>Den zu diesem Geraetenamen passenden Eintrag des geladenen Katalogs liefern.</summary>
        public static Eintrag Finden(string geraetename) => FindenIn(Geladen, geraetename);

        /// <summary>Findet den Eintrag zu einem Geraetenamen - testbar ohne HTTP.</summary>
        public static Eintrag FindenIn(Katalog katalog, string geraetename, bool ohneAllgemein = false)
        {
            // A blank name returns null instead of matching, which also stops GeraetZuordnen from
            // matching on a missing hardware ID or vendor name.
            if (katalog == null || katalog.Printers == null || string.IsNullOrWhiteSpace(geraetename)) return null;
            // Returns the first entry in list order whose Match occurs anywhere in the name,
            // ignoring case. For example, "Label ZPL 203dpi" hits the entry with Match "ZPL". With
            // ohneAllgemein the Generic entry is skipped, so a vague device name cannot end on the
            // generic page.
            return katalog.Printers.FirstOrDefault(e => e != null && !string.IsNullOrWhiteSpace(e.Match) && (!ohneAllgemein || !string.Equals(e.Match, "Generic", StringComparison.OrdinalIgnoreCase)) && geraetename.IndexOf(e.Match, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Den Katalog vom Server holen. Steht kein Netz oder stimmt die Unterschrift nicht, wird der eingebaute Katalog weitergenutzt.</summary>
        public static bool Aktualisieren()
        {
            // Cleared first so that any exception below leaves the flag and the return value
            // false.
            AusDemNetz = false;
            try
            {
                // OR-ing in TLS 1.2 keeps the protocols already enabled; a platform that rejects
                // the value is ignored and the download is tried anyway.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                string text;
                using (var web = new KatalogClient())
                {
                    web.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    web.Headers["User-Agent"] = "mitara-Label-Studio/" + Updater.CurrentText;
                    web.Encoding = System.Text.Encoding.UTF8;
                    // Die Adresse aendert sich bei jedem Aufruf.
                    text = web.DownloadString(KatalogUrl + (KatalogUrl.IndexOf('?') < 0 ? "?" : "&") + "t=" + DateTime.UtcNow.Ticks);
                }
                // Lesen throws on any fault instead of returning null, so reaching the next line
                // means a checked, non-empty catalog was loaded.
                Geladen = Lesen(text, Updater.UpdatePublicKeyXml);
                AusDemNetz = Geladen != null && Geladen.Printers != null;
            }
            catch { Geladen = new Katalog { Version = 1, Printers = Eingebaut() }; }
            return AusDemNetz;
        }

        /// <summary>Liest einen mit dem privaten Schluessel unterschriebenen Katalog. Die
        /// Unterschrift deckt die serialisierte Liste ab. Erst danach wird sie als Katalog gelesen.</summary>
        internal static Katalog Lesen(string text, string schluesselXml)
        {
            // The checks run in a fixed order: envelope parse, format and fields, Base64,
            // signature, then payload parse. The payload JSON is only read after the signature
            // over its raw bytes has been verified.
            if (string.IsNullOrWhiteSpace(text)) throw new Exception("Der Treiber-Katalog ist leer.");
            Umschlag umschlag;
            try { umschlag = new JavaScriptSerializer().Deserialize<Umschlag>(text); }
            catch { throw new Exception("Der Treiber-Katalog ist nicht lesbar."); }
            if (umschlag == null || umschlag.Format != UmschlagFormat || string.IsNullOrEmpty(umschlag.Payload) || string.IsNullOrEmpty(umschlag.Signature))
                throw new Exception("Der Treiber-Katalog ist unvollständig.");
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(umschlag.Payload); signature = Convert.FromBase64String(umschlag.Signature); }
            catch { throw new Exception("Der Treiber-Katalog ist unvollständig."); }
            bool gueltig;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    RsaHilfe.FromXmlStringInternal(rsa, schluesselXml);
                    // Verifies an RSA signature with SHA-256 over the decoded payload bytes, the
                    // same bytes Unterschreiben signed, so the payload JSON is never re-serialized
                    // before the check. A key that cannot be loaded or a bad signature both end as
                    // gueltig = false.
                    gueltig = rsa.VerifyData(payload, new SHA256CryptoServiceProvider(), signature);
                }
            }
            catch { gueltig = false; }
            if (!gueltig) throw new Exception("Der Treiber-Katalog ist nicht von 1.wien unterschrieben. Es wird der eingebaute benutzt.");
            Katalog katalog;
            // Payload limit of 30,000,000 characters, matching the limit used by Unterschreiben
            // when it serializes.
            try { katalog = new JavaScriptSerializer { MaxJsonLength = 30000000 }.Deserialize<Katalog>(System.Text.Encoding.UTF8.GetString(payload)); }
            catch { throw new Exception("Der Treiber-Katalog ist unvollständig."); }
            if (katalog == null || katalog.Printers == null) throw new Exception("Der Treiber-Katalog ist unvollständig.");
            katalog.Printers.RemoveAll(e => e == null || string.IsNullOrWhiteSpace(e.Match) || string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            // A signed catalog that is empty after filtering counts as a failure, so the built-in
            // list is used instead of matching nothing.
            if (katalog.Printers.Count == 0) throw new Exception("Der Treiber-Katalog ist unvollständig.");
            return katalog;
        }

        /// <summary>Den Katalog mit dem privaten Schluessel unterschreiben.</summary>
        internal static string Unterschreiben(Katalog katalog, string privatXml)
        {
            // Produces the envelope that Lesen accepts: UTF-8 JSON bytes, signed with RSA and
            // SHA-256, both Base64-encoded inside an Umschlag tagged with UmschlagFormat.
            string json = new JavaScriptSerializer { MaxJsonLength = 30000000 }.Serialize(katalog);
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                RsaHilfe.FromXmlStringInternal(rsa, privatXml);
                signature = rsa.SignData(payload, new SHA256CryptoServiceProvider());
            }
            return new JavaScriptSerializer().Serialize(new Umschlag { Format = UmschlagFormat, Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
        }

        /// <summary>Die Hersteller-Seite im Standardprogramm oeffnen.</summary>
        public static void SeiteOeffnen(Eintrag eintrag)
        {
            if (eintrag == null || string.IsNullOrWhiteSpace(eintrag.Url)) return;
            // UseShellExecute hands the https URL to the shell, which opens it in the default
            // browser; an entry without a URL is silently ignored.
            Process.Start(new ProcessStartInfo { FileName = eintrag.Url, UseShellExecute = true });
        }

        /// <summary>Die USB-Vendor-/Produkt-Kennung (VID_xxxx&amp;PID_yyyy) aus einer Geraete-Instanz-ID, in Grossbuchstaben.</summary>
        public static string HardwareKennung(string geraeteId)
        {
            if (string.IsNullOrEmpty(geraeteId)) return null;
            // Example: "USB\VID_12ab&PID_34cd\5&1" yields "VID_12AB&PID_34CD". Upper-casing makes
            // the first eight characters ("VID_12AB") fit the VendorNames keys used by Vendorname.
            var m = System.Text.RegularExpressions.Regex.Match(geraeteId, @"VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Value.ToUpperInvariant() : null;
        }

        /// <summary>Alle Enumerator-Namen, die Windows kennt (CM_Enumerate_Enumerators).</summary>
        public static string[] Enumeratoren()
        {
            var gefunden = new List<string>();
            try
            {
                uint index = 0;
                // The enumerator name buffer is reused; groesse is reset to its capacity on each
                // pass because the call writes the actual length back into it.
                var puffer = new System.Text.StringBuilder(300);
                while (true)
                {
                    uint groesse = (uint)puffer.Capacity;
                    // Any result other than CR_SUCCESS, including the one returned once the index
                    // passes the last enumerator, ends the loop; a failure in the native call
                    // leaves the names found so far.
                    if (CM_Enumerate_Enumerators(index, puffer, ref groesse, 0) != CR_SUCCESS) break;
                    gefunden.Add(puffer.ToString());
                    index++;
                }
            }
            catch { }
            return gefunden.ToArray();
        }

        /// <summary>Ist der Enumerator einer, unter dem Drucker haengen koennen? USBSTOR (Massenspeicher) zaehlt nicht.</summary>
        public static bool DruckerEnumerator(string enumerator)
        {
            if (string.IsNullOrWhiteSpace(enumerator)) return false;
            string e = enumerator.Trim();
            // Tested before the USB prefix, since "USBSTOR" also starts with "USB" and would
            // otherwise count as a printer bus.
            if (e.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)) return false;
            // Example: "USBPRINT" passes through the USB prefix and "SWD\PRINTENUM" passes through
            // the PRINT substring, while "PCI" fails.
            return e.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || e.StartsWith("LPTENUM", StringComparison.OrdinalIgnoreCase) || e.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase) || e.IndexOf("PRINT", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Alle Geraete unter den passenden Enumeratoren, die ohne Treiber ein Problem melden.</summary>
        public static List<Geraet> Problemgeraete(string[] enumeratoren)
        {
            var gefunden = new List<Geraet>();
            if (enumeratoren == null) return gefunden;
            foreach (string enumerator in enumeratoren)
                if (DruckerEnumerator(enumerator)) foreach (var g in Geraete(enumerator, true)) gefunden.Add(g);
            return gefunden;
        }

        /// <summary>Alle vorhandenen Geraete eines Enumerators mit Name und Kennung. Mit nurProblem=true nur jene,
        /// die DN_HAS_PROBLEM mit fehlgeschlagenem Start oder fehlendem Treiber melden.</summary>
        public static List<Geraet> Geraete(string enumerator, bool nurProblem)
        {
            var gefunden = new List<Geraet>();
            if (string.IsNullOrWhiteSpace(enumerator)) return gefunden;
            try
            {
                IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                // A null handle or INVALID_HANDLE_VALUE (-1) means no device list was created, so
                // there is nothing to free and an empty list is returned.
                if (set == IntPtr.Zero || set == (IntPtr)(-1)) return gefunden;
                try
                {
                    for (int index = 0; ; index++)
                    {
                        // Size has to be set on every new struct before SetupDiEnumDeviceInfo,
                        // otherwise the call fails and the loop ends early.
                        var daten = new SP_DEVINFO_DATA { Size = StrukturGroesse };
                        // The loop ends at the first failed enumeration, which is how the end of
                        // the list is detected.
                        if (!SetupDiEnumDeviceInfo(set, index, ref daten)) break;
                        // Devices whose status cannot be read are skipped instead of counted as
                        // problem devices.
                        if (CM_Get_DevNode_Status(out uint status, out uint problem, daten.DevInst, 0) != CR_SUCCESS) continue;
                        if (nurProblem && !((status & DN_HAS_PROBLEM) != 0 && (problem == CM_PROB_FAILED_START || problem == CM_PROB_NO_DRIVER))) continue;
                        var id = new System.Text.StringBuilder(MAX_DEVICE_ID_LEN + 1);
                        if (CM_Get_Device_ID(daten.DevInst, id, (uint)id.Capacity, 0) != CR_SUCCESS) continue;
                        // Zuerst der Anzeigename, sonst die Treiberbeschreibung.
                        string name = Eigenschaft(set, daten, SPDRP_FRIENDLYNAME);
                        if (string.IsNullOrWhiteSpace(name)) name = Eigenschaft(set, daten, SPDRP_DEVICEDESC);
                        gefunden.Add(new Geraet { Id = id.ToString(), Name = name });
                    }
                }
                finally { SetupDiDestroyDeviceInfoList(set); }
            }
            catch { }
            return gefunden;
        }

        /// <summary>Die Kennungen aller Problemgeraete.</summary>
        public static List<string> USBohneTreiber(string[] enumeratoren) => Problemgeraete(enumeratoren).Select(x => x.Id).ToList();

        /// <summary>
        /// Reads a string registry property into a 512-byte buffer. If the call reports failure,
        /// for instance when the buffer is too small, the result is null.
        /// </summary>
        private static string Eigenschaft(IntPtr set, SP_DEVINFO_DATA daten, uint eigenschaft)
        {
            try
            {
                var puffer = new byte[512];
                if (!SetupDiGetDeviceRegistryProperty(set, ref daten, eigenschaft, out uint art, puffer, (uint)puffer.Length, out uint noetig)) return null;
                // noetig is the byte count reported by the call, so it is capped at the buffer
                // length; the text is then cut at the first null character of the UTF-16 string.
                int laenge = (int)Math.Min(noetig, (uint)puffer.Length);
                string text = System.Text.Encoding.Unicode.GetString(puffer, 0, laenge);
                int ende = text.IndexOf('\0'); if (ende >= 0) text = text.Substring(0, ende);
                return text.Trim();
            }
            catch { return null; }
        }

        /// <summary>Sucht den Katalog-Eintrag fuer ein Geraet: zuerst ueber die VID/PID-Kennung, dann ueber den Herstellernamen
        /// zur Vendor-Kennung, dann ueber den Geraetenamen und zuletzt ueber die ganze ID.</summary>
        public static Eintrag GeraetZuordnen(Katalog katalog, string id, string name)
        {
            if (katalog == null || katalog.Printers == null) return null;
            // HardwareKennung yields null for IDs without VID/PID, and FindenIn then returns null,
            // so the search goes on to the next step.
            var m = FindenIn(katalog, HardwareKennung(id)); if (m != null) return m;
            var v = FindenIn(katalog, Vendorname(katalog, HardwareKennung(id))); if (v != null) return v;
            // The device name is checked without the Generic entry; only the full ID may still hit
            // Generic, as the final fallback.
            return FindenIn(katalog, name, true) ?? FindenIn(katalog, id);
        }

        /// <summary>First 8 characters of a VID_/PID kennung to the USB manufacturer name (from Katalog.VendorNames).
        /// null if the kennung or the vendor are missing.</summary>
        internal static string Vendorname(Katalog katalog, string kennung)
        {
            // At least eight characters are needed for "VID_xxxx". The dictionary lookup uses its
            // default comparer, so catalog keys must be upper case to match HardwareKennung's
            // output.
            if (kennung == null || kennung.Length < 8 || katalog == null || katalog.VendorNames == null) return null;
            string hit;
            return katalog.VendorNames.TryGetValue(kennung.Substring(0, 8), out hit) ? hit : null;
        }

        /// <summary>
        /// Id is the device instance ID from CM_Get_Device_ID; Name is the friendly name or device
        /// description and may be null.
        /// </summary>
        public sealed class Geraet
        {
            public string Id;
            public string Name;
        }

        /// <summary>Die Katalog-Eintraege zu allen Druckern ohne Treiber, je Hersteller einmal.</summary>
        public static List<Eintrag> GeraeteOhneTreiber()
        {
            var ergebnis = new List<Eintrag>();
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each manufacturer appears once because gesehen de-duplicates on Eintrag.Name,
            // ignoring case; devices with no matching entry are left out.
            foreach (var geraet in Problemgeraete(Enumeratoren()))
            {
                var eintrag = GeraetZuordnen(Geladen, geraet.Id, geraet.Name);
                if (eintrag != null && gesehen.Add(eintrag.Name)) ergebnis.Add(eintrag);
            }
            // The installed-printer name check only runs when the device scan matched nothing, so
            // its results never mix with device matches.
            if (ergebnis.Count > 0) return ergebnis;
            foreach (string name in NamenOhneTreiber())
            {
                var e = FindenIn(Geladen, name);
                if (e != null && gesehen.Add(e.Name)) ergebnis.Add(e);
            }
            return ergebnis;
        }
    }
}
