/*
 * Checks how Language switches between German source texts and translations loaded from lang
 * files, and how it drops translations whose placeholders do not match. Language keeps its state
 * statically. Each test instance therefore captures the culture and the output folder when it is
 * constructed, and Dispose switches back to German afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace RalveNex.Tests
{
    public class LanguageTests : IDisposable
    {
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        readonly string output = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Resets the static language to German, restores the captured thread culture and clears
        /// the process default. This stops a culture or language set in one test from carrying over
        /// to the next.
        /// </summary>
        public void Dispose()
        {
            Language.Setzen("de", output);
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        [Fact]
        public void EnglishTranslatesAndGermanComesBack()
        {
            Language.Setzen("en", output);
            Assert.Empty(Language.Verworfen);
            Assert.Equal("Imported: 3 of 4", Language.L("Übernommen: {0} von {1}", 3, 4));
            Assert.Equal("1 label", Language.Anzahl(1));
            // Translations nest: the inner message is translated first and then inserted into the
            // translated frame.
            Assert.Equal("ERROR: The file is empty.", Language.L("FEHLER: {0}", Language.L("Die Datei ist leer.")));

            Language.Setzen("de", output);
            Assert.Equal("Übernommen: 3 von 4", Language.L("Übernommen: {0} von {1}", 3, 4));
        }

        [Fact]
        public void EntryWithOtherPlaceholdersIsDropped()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ralvenex-lang-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "lang"));
            try
            {
                File.WriteAllText(Path.Combine(folder, "lang", "fr.json"),
                    "{\"Übernommen: {0} von {1}\": \"Repris : {0}\", \"Fehlgeschlagen: {0}\": \"Échoué : {0}\"}");
                // The language code is passed with spaces and capitals and must still select
                // fr.json.
                Language.Setzen(" FR ", folder);
                // The first entry's translation lacks {1}, so it is dropped and listed in
                // Verworfen, and L falls back to the German text with both values. The second
                // entry keeps its translation.
                Assert.Equal(new[] { "Übernommen: {0} von {1}" }, Language.Verworfen);
                Assert.Equal("Übernommen: 3 von 4", Language.L("Übernommen: {0} von {1}", 3, 4));
                Assert.Equal("Échoué : 2", Language.L("Fehlgeschlagen: {0}", 2));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
