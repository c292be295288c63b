/*
 * xUnit tests for Store covering four areas: label documents surviving Save, Encode and Decode;
 * Decode refusing damaged or out-of-range documents with German messages; Validate trimming the
 * template page size; and Resolve filling placeholders. The TempFolder base gives each test its
 * own empty folder and points Store.FolderGetter there. The Resolve test changes the static
 * Store.Eingaben and clears it in a finally block, so tests must not run in parallel, as
 * TempFolder's assembly attribute ensures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RalveNex.Tests
{
    public class StoreTests : TempFolder
    {
        /// <summary>
        /// Builds a fresh valid label each call. The second item sets no Kind, yet the round-trip
        /// test expects it to come back as "Text".
        /// </summary>
        static LabelDocument Label()
        {
            var doc = new LabelDocument { Name = "Versand", Width = 100, Height = 50, SequenceStart = 7, SequenceDigits = 3 };
            doc.Items.Add(new LabelItem { Kind = "Code128", Text = "{Artikel}", Klartext = true, X = 2, Y = 20 });
            doc.Items.Add(new LabelItem { Text = "Nr. {Nummer}", Align = "Mitte", Bold = true });
            return doc;
        }

        [Fact]
        public void SavedLabelReopensAsItWas()
        {
            string path = Path.Combine(Folder, "versand.ralvenex");
            Store.Save(path, Store.Encode(Label()));
            // Saving twice to the same path must still leave exactly one file in the folder, as
            // the next assertion checks.
            Store.Save(path, Store.Encode(Label()));

            LabelDocument back = Store.Decode(File.ReadAllText(path));
            Assert.Equal(new[] { "versand.ralvenex" }, Directory.GetFiles(Folder).Select(Path.GetFileName));
            Assert.Equal("Versand", back.Name);
            Assert.Equal(7, back.SequenceStart);
            Assert.Equal(new[] { "Code128", "Text" }, back.Items.Select(i => i.Kind));
            Assert.True(back.Items[0].Klartext);
            Assert.Equal("Mitte", back.Items[1].Align);
            // Unset optional flags are left out of the file.
            Assert.DoesNotContain("Kursiv", File.ReadAllText(path));
        }

        [Fact]
        public void DamagedOrOutOfRangeDocumentIsRefused()
        {
            // Text that cannot be parsed must fail with a message naming the expected file type.
            Assert.Contains("keine lesbare 1.wien-Etikettendatei", Assert.ThrowsAny<Exception>(() => Store.Decode("{kaputt")).Message);

            // Each case breaks one field of an otherwise valid label and names a fragment of the
            // error message Decode must raise.
            var cases = new List<Tuple<Action<LabelDocument>, string>>
            {
                Tuple.Create<Action<LabelDocument>, string>(d => d.Width = 4, "unzulässige Etikettengröße"),
                Tuple.Create<Action<LabelDocument>, string>(d => d.Height = 1001, "unzulässige Etikettengröße"),
                Tuple.Create<Action<LabelDocument>, string>(d => d.SequenceDigits = 13, "Ungültige Nummerierung."),
                Tuple.Create<Action<LabelDocument>, string>(d => d.Items[0].Width = 0, "Ungültige Objekteigenschaften."),
                Tuple.Create<Action<LabelDocument>, string>(d => d.Items[0].FontSize = 301, "Ungültige Objekteigenschaften."),
                Tuple.Create<Action<LabelDocument>, string>(d => d.Items[0].Kind = "Kreis", "Unbekannter Objekttyp."),
                Tuple.Create<Action<LabelDocument>, string>(d => d.Items[1].Align = "Block", "Unbekannte Textausrichtung."),
            };
            foreach (var c in cases)
            {
                // A new label per case keeps an earlier case's change from leaking into the next
                // one.
                LabelDocument doc = Label();
                c.Item1(doc);
                Assert.Contains(c.Item2, Assert.ThrowsAny<Exception>(() => Store.Decode(Store.Encode(doc))).Message);
            }
        }

        [Fact]
        public void PageSizeOfTheTemplateStaysOnlyWhenItFits()
        {
            LabelDocument doc = Label();
            // A 110 by 50.03 page passes Validate on a 100 by 50 label and keeps its width.
            // Widening it to 130 makes Validate reset both page dimensions to 0.
            doc.VorlagenSeiteBreite = 110; doc.VorlagenSeiteHoehe = 50.03;
            Store.Validate(doc);
            Assert.Equal(110, doc.VorlagenSeiteBreite);
            doc.VorlagenSeiteBreite = 130;
            Store.Validate(doc);
            Assert.Equal(0, doc.VorlagenSeiteBreite);
            Assert.Equal(0, doc.VorlagenSeiteHoehe);
        }

        [Fact]
        public void ResolveFillsPlaceholdersForPrinting()
        {
            // The row key " Artikel " still matches {artikel}. {Eingabe1} comes from
            // Store.Eingaben, {Eingabe2} from the row, and the unset {Eingabe3} yields an empty
            // string. Sequence number 7 with 4 digits becomes "0007".
            var row = new Dictionary<string, string> { { " Artikel ", "4006381333931" }, { "Eingabe2", "aus Zeile" } };
            Store.Eingaben["Eingabe1"] = "Lager 3";
            try
            {
                Assert.Equal("4006381333931 / 0007 / Lager 3 / aus Zeile / ",
                    Store.Resolve("{artikel} / {Nummer} / {Eingabe1} / {Eingabe2} / {Eingabe3}", row, 7, 4));
                Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy"), Store.Resolve("{Datum}", null, 1, 1));
                Assert.Equal(DateTime.Today.AddDays(3).ToString("dd.MM.yyyy"), Store.Resolve("{Datum+3}", null, 1, 1));
                Assert.Equal(DateTime.Today.AddMonths(-1).ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), Store.Resolve("{Datum-1M:MM/JJJJ}", null, 1, 1));
                // A quoted name in braces is not a placeholder and is returned unchanged.
                Assert.Equal("{\"x\"}", Store.Resolve("{\"x\"}", null, 1, 1));

                // A missing data field, an input number past 3, an unknown date format letter, or
                // a date offset of 99999 years must each raise an error.
                Assert.Equal("Datenfeld fehlt: Preis", Assert.ThrowsAny<Exception>(() => Store.Resolve("{Preis}", row, 1, 1)).Message);
                Assert.Contains("{Eingabe4} gibt es nicht", Assert.ThrowsAny<Exception>(() => Store.Resolve("{Eingabe4}", row, 1, 1)).Message);
                Assert.Contains("ist unbekannt", Assert.ThrowsAny<Exception>(() => Store.Resolve("{Datum:TTT.MM}", null, 1, 1)).Message);
                Assert.Contains("aus dem Kalender heraus", Assert.ThrowsAny<Exception>(() => Store.Resolve("{Datum+99999J}", null, 1, 1)).Message);
            }
            finally { Store.Eingaben.Clear(); }
        }
    }
}
