/*
 * Tests for the BarTender reader, built on synthetic files from FormatSelfTest.Fake: each test
 * adds records with Object, packs them with File (label width and height in mm) or takes
 * Fake.Simple, and passes the bytes to Btw.Lesen or Btw.Objekte. Lesen is tested rather than
 * Parse, so open text sides stay 0 and no WPF measuring happens. The checks cover class lookup by
 * name and by reference, anchor geometry, the three string length forms, the barcode size
 * estimate, and damaged input that must end in a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Fake = RalveNex.FormatSelfTest.Fake;

namespace RalveNex.Tests
{
    public class BtwTests
    {
        /// <summary>
        /// Millimetres per mil (a thousandth of an inch), so expected positions can be written in
        /// mil.
        /// </summary>
        const double Mil = 0.0254;

        [Fact]
        public void ReadsTextAndBarcodeRecordsByNameAndByClassReference()
        {
            Fake named = new Fake();
            named.Object("TextData", 0, 1000, 500, 4, "Text 1", "Erster Text", 500, 300, false);
            // 32781 is 0x800D, and its low 15 bits give 13, the id the first record's new class
            // "TextData" took. After four ids have been used, "BcC128Data" gets 16, which 32784
            // (0x8010) refers to in the fourth record.
            named.Object("", 32781, 1000, 900, 4, "Barcode 9", "Ein Absatz Text", 500, 700, false);
            named.Object("BcC128Data", 0, 1000, 1300, 4, "Barcode 1", "12345678", 500, 1100, true);
            named.Object("", 32784, 1000, 1700, 4, "Zutaten", "87654321", 500, 1500, true);

            ImportResult r = Btw.Lesen(named.File(70, 60));

            Assert.Equal("BarTender", r.SourceFormat);
            Assert.Equal("Selbsttest", r.Document.Name);
            Assert.Equal(70, r.Document.Width, 2);
            Assert.Equal(60, r.Document.Height, 2);
            Assert.Equal(new[] { "Text", "Text", "Code128", "Code128" }, r.Document.Items.Select(i => i.Kind));
            Assert.Equal(new[] { "Erster Text", "Ein Absatz Text", "12345678", "87654321" }, r.Document.Items.Select(i => i.Text));
            // Mode 4 is the centre: the anchor lies half the size from the corner (frame + 132 mil).
            LabelItem code = r.Document.Items[3];
            // Frame 500/1500 plus the 132 mil inset gives the corner 632/1632. The anchor lies 368
            // and 68 mil past it, and the centre mode doubles both to get the size.
            Assert.Equal(632 * Mil, code.X, 3);
            Assert.Equal(1632 * Mil, code.Y, 3);
            Assert.Equal(2 * 368 * Mil, code.Width, 3);
            Assert.Equal(2 * 68 * Mil, code.Height, 3);
            Assert.Equal("Mitte", code.Align);
        }

        [Fact]
        public void PreviewWarningStandsFirst()
        {
            ImportResult r = Btw.Lesen(Fake.Simple());
            // The truncation warning is added only to check that ordering still puts the preview
            // warning first.
            Fmt.Abgeschnitten(r.Warnings, 499);
            Fmt.Order(r.Warnings);
            Assert.Contains("nicht mit der von BarTender selbst erzeugten Vorschau abgleichen", r.Warnings[0]);
        }

        [Theory]
        [InlineData(259, 259)]
        [InlineData(70000, 2000)]
        public void LongTextsKeepTheirLengthUpToTheCut(int length, int expected)
        {
            // A length of 259 needs the two-byte length form and 70000 the four-byte form. The
            // umlauts in the middle check that the UTF-16 text decodes across the whole string.
            string text = new string('A', length / 2) + "ÄÖÜ" + new string('B', length - length / 2 - 3);
            Fake fake = new Fake();
            fake.Object("TextData", 0, 1000, 1000, 4, "Text 1", text, 500, 500, false);
            Assert.Equal(text.Substring(0, expected), Btw.Lesen(fake.File(80, 60)).Document.Items.Single().Text);
        }

        [Fact]
        public void AnchorModeGivesCornerAndTheSidesItNames()
        {
            for (int mode = 0; mode < 9; mode++)
            {
                int column = mode % 3, row = mode / 3;
                // The frame at 1000 gives a corner of 1132. The anchor moves by half the size
                // (400, 300) for part 1 and by the whole size (800, 600) for part 2, so every mode
                // expects an 800 × 600 mil box.
                int x = 1132 + new[] { 0, 400, 800 }[column], y = 1132 + new[] { 0, 300, 600 }[row];
                Fake fake = new Fake();
                fake.Object("TextData", 0, x, y, mode, "Text 1", "Kurz", 1000, 1000, false);
                LabelItem t = Btw.Lesen(fake.File(80, 80)).Document.Items.Single();

                Assert.Equal(1132 * Mil, t.X, 3);
                Assert.Equal(1132 * Mil, t.Y, 3);
                // An open side stays 0 and is measured by Parse.
                Assert.Equal(column == 0 ? 0 : 800 * Mil, t.Width, 3);
                Assert.Equal(row == 0 ? 0 : 600 * Mil, t.Height, 3);
                // Outside modes 3 to 5 the reader leaves Align as it is, and the test expects
                // "Links" there.
                Assert.Equal(mode >= 3 && mode <= 5 ? new[] { "Links", "Mitte", "Rechts" }[column] : "Links", t.Align);
            }
        }

        [Fact]
        public void BarcodeWithoutSizeIsEstimated()
        {
            Fake fake = new Fake();
            fake.Object("BcC128Data", 0, 1132, 1132, 0, "Barcode 1", "12345678", 1000, 1000, true);
            LabelItem code = Btw.Lesen(fake.File(80, 80)).Document.Items.Single();
            // Mode 0 leaves both sides open. For "12345678" the estimate is (11 × 11 + 13 + 20) ×
            // 10 = 1540 mil wide and 500 mil high.
            Assert.True(code.Width > 0 && code.Height > 0);
        }

        [Fact]
        public void UnknownClassIsReportedAndTheRestKept()
        {
            Fake fake = new Fake();
            // Both records name their own class, so the unknown class's warning carries
            // "PictureData".
            fake.Object("PictureData", 0, 1000, 1000, 4, "Logo", "", 500, 500, false);
            fake.Object("TextData", 0, 1000, 1000, 4, "Text 1", "Wien", 500, 500, false);
            ImportResult r = Btw.Lesen(fake.File(50, 40));
            Assert.Equal("Wien", r.Document.Items.Single().Text);
            Assert.Contains(r.Warnings, w => w.Contains("PictureData"));
        }

        [Fact]
        public void MissingSizeIsLeftForTheFrame()
        {
            byte[] file = Fake.Simple();
            string head = System.Text.Encoding.ASCII.GetString(file, 0, 200);
            int at = head.IndexOf("50 x 40 mm", StringComparison.Ordinal);
            // The 'x' in "50 x 40 mm" becomes '?', the TemplateSize pattern no longer matches, and
            // both sides stay 0.
            file[at + 3] = (byte)'?';
            LabelDocument doc = Btw.Lesen(file).Document;
            Assert.Equal(0, doc.Width);
            Assert.Equal(0, doc.Height);
        }

        [Fact]
        public void DamagedFilesEndInAPlainMessage()
        {
            byte[] head = new byte[Btw.Magic.Length + 400];
            Array.Copy(Btw.Magic, head, Btw.Magic.Length);
            for (int i = Btw.Magic.Length; i < head.Length; i++) head[i] = (byte)(i * 7);
            // The exact type is compared because a derived exception would also pass ThrowsAny.
            Exception garbage = Assert.ThrowsAny<Exception>(() => Btw.Lesen(head));
            Assert.Equal(typeof(Exception), garbage.GetType());

            byte[] simple = Fake.Simple();
            // A fixed seed makes the 200 corruptions of one to eight bytes the same on every run.
            Random rnd = new Random(20260910);
            var wrong = new List<string>();
            for (int trial = 0; trial < 200; trial++)
            {
                byte[] broken = (byte[])simple.Clone();
                int hits = 1 + rnd.Next(8);
                for (int h = 0; h < hits; h++) broken[rnd.Next(broken.Length)] = (byte)rnd.Next(256);
                // A run passes if it returns a document or throws a plain Exception with a
                // message. Any other outcome is collected so all of them show at once.
                try { Assert.NotNull(Btw.Lesen(broken).Document); }
                catch (Exception ex) when (ex.GetType() == typeof(Exception) && ex.Message.Length > 0) { }
                catch (Exception ex) { wrong.Add(ex.GetType().Name + ": " + ex.Message); }
            }
            Assert.Empty(wrong);
        }

        [Fact]
        public void OneBadRecordDoesNotLoseTheOthers()
        {
            Fake fake = new Fake();
            fake.Object("TextData", 0, 1000, 1000, 4, "Text 1", "Erster", 500, 500, false);
            fake.Object("TextData", 0, 1000, 1000, 4, "Text 2", "Zweiter", 500, 500, false);
            byte[] file = fake.File(50, 40);
            byte[] body = Fmt.Inflate(file, Fmt.Find(file, new byte[] { 0x78, 0x9C }, 0), Fmt.MaxInflate);
            // Break the name string of the first record: its marker is no longer a string.
            int name = Fmt.Find(body, System.Text.Encoding.Unicode.GetBytes("Text 1"), 0);
            body[name - 4] = 0;
            // The first record fails when its name is read and is dropped. The search resumes at
            // the next byte and still finds the second record with its own class name.
            List<BtwObject> found = Btw.Objekte(body);
            Assert.Equal("Zweiter", found.Single().Content);
            Assert.Equal("TextData", found.Single().ClassName);
        }
    }
}
