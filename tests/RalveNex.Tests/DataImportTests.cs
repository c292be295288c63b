/*
 * Checks that DataImport.Read turns a CSV, tab-separated or Excel file on disk into rows keyed by
 * header name, and that it refuses tables without a usable header. Each test writes its input
 * bytes into the folder from TempFolder through File and reads them back through the same single
 * entry point. The Excel test first builds a small workbook package in memory, part by part, and
 * only then hands the bytes over.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace RalveNex.Tests
{
    public class DataImportTests : TempFolder
    {
        /// <summary>
        /// Because this helper is named File, the static System.IO.File has to be written out in
        /// full inside this class, as on the next line.
        /// </summary>
        string File(string name, byte[] content)
        {
            string path = Path.Combine(Folder, name);
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void CsvWithQuotesSeparatorAndEncoding()
        {
            // Quoted fields here hold a comma, a bare line feed and doubled quotes. The empty line
            // must be skipped, and the short second record must leave Text empty, as the asserts
            // below expect.
            string text = "Artikel;Preis;Text\r\n4711;\"3,50\";\"Zeile 1\nZeile \"\"2\"\"\"\r\n\r\n4712;4,00\r\n";
            // These are code page 1252 bytes without a byte order mark. Reading the umlaut header
            // back intact shows that this encoding is recognised, and the comma is taken as the
            // separator for this file.
            var rows = DataImport.Read(File("liste.csv", Encoding.GetEncoding(1252).GetBytes("Größe," + "x\r\nM,1\r\n")));
            Assert.Equal("M", rows[0]["Größe"]);

            // This is UTF-16 little-endian with its preamble written in front, so the byte order
            // mark has to decide the encoding.
            rows = DataImport.Read(File("preise.csv", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray()));
            Assert.Equal(2, rows.Count);
            Assert.Equal("3,50", rows[0]["Preis"]);
            Assert.Equal("Zeile 1\nZeile \"2\"", rows[0]["Text"]);
            Assert.Equal("", rows[1]["Text"]);

            // The header holds both a tab and a semicolon. The key b;c shows that the tab is taken
            // as the separator in this case.
            rows = DataImport.Read(File("tab.txt", new UTF8Encoding(false).GetBytes("a\tb;c\n1\t2;3\n")));
            Assert.Equal("2;3", rows[0]["b;c"]);
        }

        /// <summary>
        /// The cases, in order: a header with no record, an empty second column name, the same name
        /// differing only in case, a refused column name, a record with more values than the
        /// header, and a quote left open to the end of the file.
        /// </summary>
        [Theory]
        [InlineData("Artikel;Preis\n", "Eine Kopfzeile und mindestens ein Datensatz")]
        [InlineData("Artikel;;Preis\n1;2;3\n", "Spalte 2 der Kopfzeile hat keinen Namen")]
        [InlineData("Name;name\n1;2\n", "Die Spalte „Name“ steht zweimal")]
        [InlineData("Nummer;Preis\n1;2\n", "„Nummer“ geht als Spaltenname nicht")]
        [InlineData("A;B\n1;2;3\n", "Zeile 2 der Liste hat mehr Werte")]
        [InlineData("A;B\n1;\"2\n", "In Zeile 2 der Liste beginnt ein Text in Anführungszeichen")]
        public void TableWithoutUsableHeaderIsRefused(string csv, string message)
        {
            // Only the message text is checked here; any exception type passes.
            Exception ex = Assert.ThrowsAny<Exception>(() => DataImport.Read(File("falsch.csv", Encoding.UTF8.GetBytes(csv))));
            Assert.Contains(message, ex.Message);
        }

        static void Entry(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer closes the entry stream. A ZipArchive in Create mode allows
            // only one open entry at a time, so the entry must be closed before the next one is
            // created.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        [Fact]
        public void ExcelSheetWithSharedStringsNumbersAndDates()
        {
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            var ms = new MemoryStream();
            // leaveOpen is true so the MemoryStream survives the archive. The archive writes its
            // central directory when it is disposed, so ms.ToArray must come after this block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // The workbook names one sheet. Its relationship id rId1 is resolved through the
                // rels part to worksheets/sheet1.xml, relative to the xl folder.
                Entry(zip, "xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"T\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Entry(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // Shared string 1 is split into two rich-text runs, Ab and lauf. They must be
                // joined to give the header Ablauf.
                Entry(zip, "xl/sharedStrings.xml", "<sst " + ns + "><si><t>Artikel</t></si><si><r><t>Ab</t></r><r><t>lauf</t></r></si><si><t>PLZ</t></si><si><t>Tee</t></si></sst>");
                // The cell attribute s indexes cellXfs: s=1 gives built-in format 14, which is a
                // date; s=2 gives the custom code 00000; s=3 gives the custom code Standard.
                Entry(zip, "xl/styles.xml", "<styleSheet " + ns + "><numFmts><numFmt numFmtId=\"164\" formatCode=\"00000\"/><numFmt numFmtId=\"165\" formatCode=\"Standard\"/></numFmts><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/><xf numFmtId=\"165\"/></cellXfs></styleSheet>");
                // Row 1 uses shared and inline strings as headers. Row 2 holds a shared string, a
                // date serial, a number with a zero-padding format, a boolean and a plain number.
                Entry(zip, "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData>"
                    + "<row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c><c r=\"D1\" t=\"inlineStr\"><is><t>Bio</t></is></c><c r=\"E1\" t=\"inlineStr\"><is><t>Menge</t></is></c></row>"
                    + "<row><c r=\"A2\" t=\"s\"><v>3</v></c><c r=\"B2\" s=\"1\"><v>46000</v></c><c r=\"C2\" s=\"2\"><v>1010</v></c><c r=\"D2\" t=\"b\"><v>1</v></c><c r=\"E2\" s=\"3\"><v>42</v></c></row>"
                    + "</sheetData></worksheet>");
            }
            var rows = DataImport.Read(File("liste.xlsx", ms.ToArray()));

            Assert.Equal("Tee", rows[0]["Artikel"]);
            Assert.Equal(DateTime.FromOADate(46000).ToString("dd.MM.yyyy"), rows[0]["Ablauf"]);
            // The format 00000 pads 1010 to five digits, so the leading zero is kept.
            Assert.Equal("01010", rows[0]["PLZ"]);
            // The boolean cell value 1 must come out as the German word for true.
            Assert.Equal("WAHR", rows[0]["Bio"]);
            Assert.Equal("42", rows[0]["Menge"]);
            // Three arbitrary bytes are not a zip package and must give the unreadable-Excel
            // message.
            Assert.Contains("keine lesbare Excel-Datei", Assert.ThrowsAny<Exception>(() => DataImport.Read(File("kaputt.xlsx", new byte[] { 1, 2, 3 }))).Message);
        }
    }
}
