/*
 * Checks rules that need no printer or network: parsing and checking GS1 element strings, roll
 * measurements and the prompts built from them, the template library index, safe file names, and
 * the texts of the paper list. Gs1, Rolle and PaperChoice are exercised with given values only.
 * LibraryTests points the static Bibliothek.Ordner at a temporary folder and writes the index file
 * itself before calling into Bibliothek.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RalveNex.Tests
{
    public class Gs1Tests
    {
        /// <summary>
        /// This is the ASCII group separator, which FuerCode puts between fields in the raw form.
        /// </summary>
        const char GS = '\u001d';

        [Fact]
        public void BracketedAndRawInputGiveTheSamePairs()
        {
            var bracketed = Gs1.Zerlegen("(01)04012345678901(17)261231(10)ABC");
            // The raw form has no separators: 01 takes 14 digits and 17 takes 6, which leaves ABC
            // for 10. The string is split in two only in the source.
            var raw = Gs1.Zerlegen("0104012345678901172612311" + "0ABC");
            Assert.Equal(new[] { "01", "17", "10" }, bracketed.Select(p => p.Key));
            Assert.Equal(new[] { "04012345678901", "261231", "ABC" }, bracketed.Select(p => p.Value));
            Assert.Equal(bracketed, raw);
            // FuerCode writes the raw form with a group separator between every pair, including
            // after the fixed-length fields 01 and 17.
            Assert.Equal("0104012345678901" + GS + "17261231" + GS + "10ABC", Gs1.FuerCode("(01)04012345678901(17)261231(10)ABC"));
            // Input that is already in raw form with separators passes through unchanged.
            Assert.Equal("10AB" + GS + "17261231", Gs1.FuerCode("10AB" + GS + "17261231"));
            Assert.Empty(Gs1.Pruefen("(01)04012345678901(17)261231(10)ABC"));
        }

        [Fact]
        public void FaultsAreReported()
        {
            // Changing the last digit of the valid GTIN used above breaks its check digit.
            Assert.Contains(Gs1.Pruefen("(01)04012345678902"), m => m.Contains("GTIN in (01) hat eine falsche Prüfziffer"));
            Assert.Contains(Gs1.Pruefen("(00)123456789012345678"), m => m.Contains("SSCC in (00)"));
            // The middle pair, 13, is read as the month, so this is no plausible date.
            Assert.Contains(Gs1.Pruefen("(17)261331"), m => m.Contains("kein plausibles Datum"));
            Assert.Contains(Gs1.Pruefen("(01)123"), m => m.Contains("braucht genau 14 Zeichen"));
            Assert.Contains(Gs1.Pruefen("(10)A(10)B"), m => m.Contains("kommt doppelt vor (10, 10)"));
            Assert.Contains(Gs1.Pruefen("(99x)1"), m => m.Contains("Die Kennung (99x) gibt es nicht"));
            // A space outside the brackets makes the bracket notation count as incomplete.
            Assert.Contains(Gs1.Pruefen("(01)04012345678901 10"), m => m.Contains("Klammer-Schreibweise ist unvollständig"));
            // An unclosed bracket gives null instead of a list of pairs.
            Assert.Null(Gs1.Zerlegen("(01)04012345678901(10"));
            // FuerCode drops the space and joins the digits on both sides of it.
            Assert.Equal("0104012345678901", Gs1.FuerCode("(01)0401234567890 1"));
        }
    }

    public class RollTests
    {
        [Fact]
        public void TestStripGivesOffsetGapAndCorrection()
        {
            // For the measured pair 12 and 39, the asserts fix the offset at 2 and the gap at 3. A
            // second value only one above the first, as in 12 and 13, means gaps are searched for
            // and the gap is 0.
            Wanderungsbefund b = Rolle.AusMessung(12, 39);
            Assert.Equal(2.0, b.Gleichversatz);
            Assert.Equal(3.0, b.Luecke);
            Assert.False(b.SuchtLuecken);
            Wanderungsbefund still = Rolle.AusMessung(12, 13);
            Assert.True(still.SuchtLuecken);
            Assert.Equal(0, still.Luecke);
            // A NaN measurement, or the further arguments 10 and 1, give null instead of a result.
            Assert.Null(Rolle.AusMessung(double.NaN, 39));
            Assert.Null(Rolle.AusMessung(12, 39, 10, 1));

            Assert.Equal(-0.5, Rolle.VersatzKorrektur(1.5, 2.2));
            Assert.Equal(-30, Rolle.VersatzKorrektur(-10, 30));
        }

        [Fact]
        public void PageHeightOnlyForContinuousMedia()
        {
            var p = new PrinterProfile { RolleHoehe = 50, RolleLuecke = 3, Medienart = 2 };
            // 53 is the roll height 50 plus the gap 3. A label that is already 53 high gives 0,
            // and so does any other Medienart than 2.
            Assert.Equal(53, Rolle.Seitenhoehe(p, 50));
            Assert.Equal(0, Rolle.Seitenhoehe(p, 53));
            p.Medienart = 1;
            Assert.Equal(0, Rolle.Seitenhoehe(p, 50));
        }

        [Fact]
        public void QuestionBeforePrintingInItsOrder()
        {
            // The last print was rated bad and the roll has not been confirmed since, so the
            // prompt asks about the unclean print.
            var p = new PrinterProfile { RolleBreite = 100, RolleHoehe = 50, LetzterDruckGut = false, LetzterDruckAm = "2026-03-02T10:00:00Z" };
            Assert.Contains("kam nicht sauber heraus", Rolle.Nachfrage(p, 50));
            // A confirmation later than the last print silences that question. After it, 50.8
            // still counts as matching the 50 roll, but 52 does not.
            p.RolleBestaetigtAm = "2026-03-03T10:00:00Z";
            Assert.Null(Rolle.Nachfrage(p, 50.8));
            Assert.Contains("Dieser Auftrag ist 52 mm hoch", Rolle.Nachfrage(p, 52));
            p.RolleBestaetigtAm = null;
            p.LetzterDruckGut = true;
            // With a good last print but no confirmation at all, the prompt says the roll was
            // never confirmed.
            Assert.Contains("nie bestätigt", Rolle.Nachfrage(p, 50));
            // A profile without roll data gives no prompt.
            Assert.Null(Rolle.Nachfrage(new PrinterProfile(), 50));
        }

        [Fact]
        public void NoticesWhenLabelAndRollDoNotMatch()
        {
            var p = new PrinterProfile { RolleBreite = 100, RolleHoehe = 50, RolleLuecke = 3 };
            // The roll has labels of 50 with a gap of 3. A label of 54 exceeds that pitch of 53
            // and gets the pitch notice; 51.5, 48.9 and a width of 101 each get their own single
            // notice.
            Assert.Contains("ganze Teilung", Rolle.Hinweise(p, 100, 54, false).Single());
            Assert.Contains("höher als die Etiketten", Rolle.Hinweise(p, 100, 51.5, false).Single());
            Assert.Contains("niedriger", Rolle.Hinweise(p, 100, 48.9, false).Single());
            Assert.Contains("breiter", Rolle.Hinweise(p, 101, 50, false).Single());
            Assert.Contains("noch nicht gesagt", Rolle.Hinweise(p, 100, 50, true).Single());
            Assert.Empty(Rolle.Hinweise(p, 100, 50, false));

            // For continuous media the notice names the 53 mm page height, warns when 50 is passed
            // as the fifth argument, and a profile without roll sizes gets the continuous-media
            // notice.
            p.Medienart = 2;
            Assert.Contains("53 mm Seitenhöhe", Rolle.Hinweise(p, 100, 50, true).Single());
            Assert.Contains("nicht als Seitenhöhe schicken", Rolle.Hinweise(p, 100, 50, true, 50).Single());
            Assert.Contains("Endlosmaterial“. Dann sucht er keine Lücke", Rolle.Hinweise(new PrinterProfile { Medienart = 2 }, 100, 50, true).Single());
        }
    }

    public class LibraryTests : TempFolder
    {
        /// <summary>
        /// The original delegate is kept so the test can put it back in its finally block.
        /// </summary>
        readonly Func<string> ordner = Bibliothek.Ordner;
        readonly string library;

        public LibraryTests()
        {
            library = Path.Combine(Folder, "Bibliothek");
            Directory.CreateDirectory(library);
            // Bibliothek reads its folder through this static delegate, so the redirect applies to
            // every caller until it is restored.
            Bibliothek.Ordner = () => library;
        }

        string Template(string name)
        {
            string path = Path.Combine(library, name + ".ralvenex");
            File.WriteAllText(path, Store.Encode(new LabelDocument { Name = name }));
            return path;
        }

        [Fact]
        public void IndexIsReadChangedAndForgotten()
        {
            string a = Template("Versand"), b = Template("Preis");
            File.WriteAllText(Path.Combine(library, "Preis.png"), "png");
            // The third entry points to a file that was never written, so Liste leaves it out.
            var index = new List<LabelItemFuerBibliothek>
            {
                new LabelItemFuerBibliothek { Pfad = a, Angesehen = "2026-01-01T00:00:00Z" },
                new LabelItemFuerBibliothek { Pfad = b, Vorschau = "Preis.png" },
                new LabelItemFuerBibliothek { Pfad = Path.Combine(library, "weg.ralvenex") }
            };
            Store.Save(Path.Combine(library, "bibliothek.json"), Store.Encode(index));
            try
            {
                Assert.Equal(new[] { a, b }, Bibliothek.Liste().Select(e => e.Pfad));
                // The upper-cased path still finds the entry, so paths are compared regardless of
                // case.
                Assert.True(Bibliothek.Anheften(a.ToUpperInvariant(), true));
                // Group names are trimmed and their inner whitespace is removed, which turns this
                // value into Versand2.
                Assert.True(Bibliothek.GruppeSetzen(a, "  Versand\t2  "));
                Assert.True(Bibliothek.GruppeSetzen(b, "aussen"));
                Assert.True(Bibliothek.Verwenden(a));
                // Using a path whose file is missing returns false.
                Assert.False(Bibliothek.Verwenden(Path.Combine(library, "weg.ralvenex")));

                LabelItemFuerBibliothek first = Bibliothek.Liste()[0];
                Assert.True(first.Angeheftet);
                Assert.Equal("Versand2", first.Gruppe);
                Assert.NotEqual("2026-01-01T00:00:00Z", first.Angesehen);
                // Groups come sorted without regard to case, so aussen precedes Versand2, although
                // an ordinal order would put V first.
                Assert.Equal(new[] { "aussen", "Versand2" }, Bibliothek.Gruppen());

                // Forgetting removes the index entry and its preview image but keeps the template
                // file.
                Bibliothek.Vergessen(Bibliothek.Liste()[1]);
                Assert.Equal(new[] { a }, Bibliothek.Liste().Select(e => e.Pfad));
                Assert.False(File.Exists(Path.Combine(library, "Preis.png")));
                Assert.True(File.Exists(b));

                // A truncated index reads as empty and refuses to forget. The file must be left
                // exactly as it was, not rewritten.
                File.WriteAllText(Path.Combine(library, "bibliothek.json"), "[{\"Pfad\":");
                Assert.Empty(Bibliothek.Liste());
                Assert.ThrowsAny<Exception>(() => Bibliothek.Vergessen(first));
                Assert.Equal("[{\"Pfad\":", File.ReadAllText(Path.Combine(library, "bibliothek.json")));
            }
            finally { Bibliothek.Ordner = ordner; }
        }

        [Fact]
        public void SafeFileNames()
        {
            // Path separators, the colon and the trailing dot and spaces are removed.
            Assert.Equal("abc", Bibliothek.SichereDateiName(" a/b:c. "));
            // A reserved device name, even with an extension, falls back to Etikett, and so does a
            // name with nothing left. COM0 passes through, and long names are cut to 80
            // characters.
            Assert.Equal("Etikett", Bibliothek.SichereDateiName("CON.txt"));
            Assert.Equal("Etikett", Bibliothek.SichereDateiName("<>"));
            Assert.Equal("COM0", Bibliothek.SichereDateiName("COM0"));
            Assert.Equal(80, Bibliothek.SichereDateiName(new string('x', 100)).Length);
        }
    }

    public class PaperChoiceTests
    {
        [Fact]
        public void TextsForThePaperList()
        {
            // A size from the label or another template gets a prefix instead of a name. A given
            // name is trimmed and shown after the size, while the name user is not shown.
            Assert.Equal("Wie im Etikett · 100 × 50 mm", new PaperChoice { Width = 100, Height = 50, Eigen = true, AusVorlage = true }.ToString());
            Assert.Equal("Wie in BarTender · 62 × 29 mm", new PaperChoice { Width = 62, Height = 29, AusVorlage = true }.ToString());
            Assert.Equal("100 × 50 mm · Etikett A", new PaperChoice { Name = " Etikett A ", Width = 100, Height = 50 }.ToString());
            Assert.Equal("100 × 50 mm", new PaperChoice { Name = "user", Width = 100, Height = 50 }.ToString());
        }
    }
}
