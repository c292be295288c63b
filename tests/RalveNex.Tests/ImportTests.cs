/*
 * Checks how Importer opens or refuses single files, and how Batch finds label files in a folder
 * and converts a list of them into a report. Write puts text files into the temporary folder,
 * creating subfolders on the way. Each test then works only on the files it wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RalveNex.Tests
{
    public class ImportTests : TempFolder
    {
        /// <summary>
        /// The parent folder is created first so that names with a subfolder, such as unten/e.lbl,
        /// can be written.
        /// </summary>
        string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void OpensTheOwnFormat()
        {
            var doc = new LabelDocument { Name = "Preisschild", Width = 50, Height = 30 };
            doc.Items.Add(new LabelItem { Text = "{Preis} EUR" });
            // The document is encoded with Store.Encode, saved under the program's own extension,
            // and then read back from disk through Importer.Open.
            ImportResult r = Importer.Open(Write("preis.ralvenex", Store.Encode(doc)));
            Assert.Equal("1.wien Etikett", r.SourceFormat);
            Assert.Equal("{Preis} EUR", r.Document.Items.Single().Text);
            Assert.Equal(50, r.Document.Width);
        }

        /// <summary>
        /// Four inputs are each refused with their own message: empty content, a PDF header,
        /// unknown binary bytes with the .lbx extension, and a file without an extension.
        /// </summary>
        [Theory]
        [InlineData("", ".btw", "Die Datei ist leer.")]
        [InlineData("%PDF-1.4 xyz", ".pdf", "PDF-Dateien werden im Bereich")]
        [InlineData("\u0001\u0002\u0003 hallo", ".lbx", "(Brother P-touch) wird nicht unterstuetzt")]
        [InlineData("hallo", "", "(ohne Endung) wird nicht unterstuetzt")]
        public void ReadRefusesWhatIsNoLabel(string content, string extension, string message)
        {
            Exception ex = Assert.ThrowsAny<Exception>(() => Importer.Read(Encoding.ASCII.GetBytes(content), extension, "x"));
            // The exact type is compared, so the refusal must be a plain Exception and not a
            // subclass.
            Assert.Equal(typeof(Exception), ex.GetType());
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void OpenRefusesAMissingFile()
        {
            Assert.Equal("Die Datei wurde nicht gefunden.", Assert.ThrowsAny<Exception>(() => Importer.Open(Path.Combine(Folder, "fehlt.zpl"))).Message);
        }

        [Fact]
        public void FindTakesLabelsOnlyAndSubfoldersOnRequest()
        {
            Write("b.ZPL", "^XA^XZ");
            Write("a.btw", "x");
            Write("c.ralvenex", "{}");
            Write("d.csv", "a;b");
            Write("unten/e.lbl", "<x/>");

            // Only label extensions are found, matched regardless of case; .ralvenex and .csv are
            // left out. Results come sorted by name rather than in writing order, and the file in
            // the subfolder appears only with the recursive flag.
            Assert.Equal(new[] { "a.btw", "b.ZPL" }, Batch.Find(Folder, false).Select(Path.GetFileName));
            Assert.Equal(new[] { "a.btw", "b.ZPL", "e.lbl" }, Batch.Find(Folder, true).Select(Path.GetFileName));
            Assert.Equal("Diesen Ordner gibt es nicht.", Assert.ThrowsAny<Exception>(() => Batch.Find(Path.Combine(Folder, "nein"), false)).Message);
        }

        [Fact]
        public void ConvertReportsAFailureAndGoesOn()
        {
            string bad = Write("kaputt.zpl", "hallo welt");
            string empty = Write("leer.lbl", "");
            string target = Path.Combine(Folder, "ziel");

            // Both inputs fail: one has unreadable content and the other is empty.
            var entries = Batch.Convert(new[] { bad, empty }, target, null);
            string report = Batch.Report(entries);

            Assert.Equal(2, entries.Count);
            Assert.All(entries, e => Assert.False(e.Ok));
            Assert.Contains("Fehlgeschlagen: 2", report);
            Assert.Contains("kaputt.zpl", report);
            Assert.Contains("FEHLER: Die Datei ist leer.", report);
            // Directory.GetFiles throws if the folder is missing. Convert must therefore create
            // the target folder even though no file is written into it.
            Assert.Empty(Directory.GetFiles(target));
        }
    }
}
