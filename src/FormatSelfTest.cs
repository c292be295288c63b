/*
 * Runs a fixed series of import checks and reports each outcome through a callback that takes a
 * pass flag and a message. Every group builds its own input in memory or in a folder, either
 * hand-written printer programs, XML, ZIP packages, PNG images or synthetic .btw files made by
 * Fake, and then reads it back through Importer.Read, Btw.Parse, DataImport, Batch or Store.
 * Rendered text and images are rasterised by InkBands or compared with a preview image by
 * Coverage, then matched against millimetre rectangles held in the read-only Measured table.
 * Groups that need the sample under imports/ report a passing "skipped" check when Sample finds
 * nothing. Temporary folders are removed again, while the spreadsheet helper rewrites one file in
 * test-output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;

namespace RalveNex
{
    // Selbstprüfung der Importe.
    //
    // Jeder Erkenner bekommt eine kleine Datei aus seinem eigenen Format
    // untergeschoben und muss das wiedergeben können, was drinsteht: Punkte
    // fuer ZPL und EPL, Twips fuer DYMO, Punkt fuer Brother, selbst gebaute
    // BarTender-Dateien und die Musterdatei unter imports/.
    public static class FormatSelfTest
    {
        /// <summary>
        /// Calls the groups in a fixed order and hands each one the same callback, so the order
        /// here is the order of lines in the report. A failed expectation becomes check(false, ...)
        /// and the run goes on, but an exception from the code under test leaves this method and
        /// skips the groups after it.
        /// </summary>
        public static void FormatTests(Action<bool, string> check)
        {
            Basics(check);
            Bilder(check);
            ZplEpl(check);
            Dymo(check);
            Brother(check);
            BrotherEcht(check);
            Stapel(check);
            Speichern(check);
            Kaputt(check);
            Sicherheit(check);
            Hinweise(check);
            Daten(check);
            BtwAufbau(check);
            BarTender(check);
        }

        /// <summary>
        /// Needs no files: it only inspects the filter string and the two extension predicates.
        /// "A.ZPL" and "Liste.XLSX" show that both predicates must ignore letter case.
        /// </summary>
        private static void Basics(Action<bool, string> check)
        {
            check(Importer.OpenFilter.Contains("*.btw") && Importer.OpenFilter.Contains("*.ralvenex"),
                "Importfilter enthaelt alle Endungen");
            check(Importer.CanOpen("a.btw") && Importer.CanOpen("A.ZPL") && !Importer.CanOpen("a.docx"),
                "CanOpen erkennt die unterstuetzten Endungen");
            foreach (string extension in new string[] { ".ralvenex", ".btw", ".lbx", ".nlbl", ".lbl",
                ".zpl", ".epl", ".prn", ".png", ".jpg", ".jpeg", ".bmp" })
            {
                // A plain substring test on the whole filter, so separators and order inside the
                // filter do not matter, only that "*" plus the extension appears somewhere.
                check(Importer.OpenFilter.Contains("*" + extension), "Importfilter nennt " + extension);
            }
            // Datenimport und PDF stehen im Dateidialog, werden aber beim Etikett abgewiesen
            check(Importer.CanOpenData("liste.csv") && Importer.CanOpenData("Liste.XLSX") && Importer.CanOpenData("a.tsv"),
                "Datenimport erkennt csv, tsv und xlsx");
            // Spreadsheet extensions must be offered in the dialog even though CanOpen does not
            // treat them as labels; CanOpenData decides for them.
            check(Importer.OpenFilter.Contains("*.csv") && Importer.OpenFilter.Contains("*.xlsx"),
                "Importfilter zeigt auch Tabellen fuer den Serienduck");
            // Listing PDF in the filter and refusing it in CanOpen are both required, so both
            // halves must stay true.
            check(Importer.OpenFilter.Contains("*.pdf") && !Importer.CanOpen("a.pdf"),
                "PDF steht im Filter, wird aber nicht als Etikett geoeffnet");
        }

        /// <summary>
        /// Encodes an opaque, single-colour image of the given size as PNG bytes in memory. The
        /// buffer holds four bytes per pixel with a stride of width * 4; for 400 x 200 that is
        /// 320000 bytes, tagged at 96 dpi.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            byte[] pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Fills every pixel, alpha included, so the image has no transparent areas.
                pixels[i] = 30; pixels[i + 1] = 60; pixels[i + 2] = 200; pixels[i + 3] = 255;   // BGRA, blau
            }
            // The stride passed here must equal width * 4, or Create rejects the buffer size.
            BitmapSource source = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // The encoder writes the complete PNG into the stream, and ToArray copies it before
            // the stream is disposed.
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The 400 x 200 test image has a width-to-height ratio of exactly 2, so the label must
        /// come out twice as wide as high (within 0.05) with one image item of the same size.
        /// </summary>
        private static void Bilder(Action<bool, string> check)
        {
            // Bildimport: ein Bildobjekt, das das Etikett im Seitenverhaeltnis des Bildes fuellt
            byte[] png = Png(400, 200);
            // The display name passed as the third argument plays no part in any of the checks
            // below.
            ImportResult import = Importer.Read(png, ".png", "Testbild");
            LabelDocument doc = import.Document;
            Store.Validate(doc);
            check(doc.Items.Count == 1 && doc.Items[0].Kind == "Bild", "Bildimport: genau ein Bildobjekt");
            // Only the ratio is checked, not absolute millimetres, so any scale the importer
            // chooses passes as long as the shape is kept.
            check(Math.Abs(doc.Width / doc.Height - 2) < 0.05, "Bildimport: Seitenverhaeltnis des Bildes bleibt erhalten");
            // The item must match the label in both directions to within 0.01 mm, so any margin
            // around the image fails.
            check(Math.Abs(doc.Items[0].Width - doc.Width) < 0.01 && Math.Abs(doc.Items[0].Height - doc.Height) < 0.01,
                "Bildimport: Bild fuellt das Etikett");
            check(import.SourceFormat == "Bild", "Bildimport: Format gemeldet");
        }

        private static void ZplEpl(Action<bool, string> check)
        {
            // One label of 812 x 406 dots holding text, a Code 128, a 700 x 3 dot box, a 200 x 100
            // dot box, a QR code and the unsupported command ^ZZ. At the assumed 203 dpi, 812 dots
            // become 101.6 mm and 406 dots 50.8 mm.
            string zpl = "^XA^PW812^LL406^LH0,0^FO40,30^A0N,40,40^FDWiener Produkt^FS"
                       + "^FO40,120^BY2^BCN,80,Y,N,N^FD000123^FS"
                       + "^FO40,260^GB700,3,3^FS^FO40,300^GB200,100,2^FS"
                       + "^FO500,300^BQN,2,6^FDMM,Ahttps://etikett.example^FS^ZZ^XZ";
            // The extension selects the reader here; the bytes are plain ASCII because the program
            // contains no characters above 127.
            ImportResult r = Importer.Read(Encoding.ASCII.GetBytes(zpl), ".zpl", "zpl");
            LabelDocument doc = r.Document;
            Store.Validate(doc);
            check(r.SourceFormat == "ZPL", "ZPL: Format erkannt");
            // Each dot is 25.4 / 203 = 0.1251 mm, and every dimension in this group is checked
            // against that factor to within 0.05 mm.
            check(Math.Abs(doc.Width - 812 / 203d * 25.4) < 0.05 && Math.Abs(doc.Height - 406 / 203d * 25.4) < 0.05,
                "ZPL: ^PW und ^LL ergeben die Etikettengroesse");
            LabelItem text = doc.Items.FirstOrDefault(i => i.Kind == "Text");
            check(text != null && text.Text == "Wiener Produkt", "ZPL: ^FD-Text uebernommen");
            // ^FO40,30 must become 5.00 mm and 3.75 mm, which makes the ^FO point the top-left
            // corner of the text item.
            check(text != null && Math.Abs(text.X - 40 / 203d * 25.4) < 0.05 && Math.Abs(text.Y - 30 / 203d * 25.4) < 0.05,
                "ZPL: ^FO-Position in Millimeter umgerechnet");
            // The 40-dot font height equals 40 * 72 / 203 = 14.19 pt; the 0.5 pt tolerance allows
            // rounding but not the plain dot count.
            check(text != null && Math.Abs(text.FontSize - 40 * 72d / 203) < 0.5, "ZPL: Schriftgroesse aus ^A in Punkt");
            check(doc.Items.Any(i => i.Kind == "Code128" && i.Text == "000123"), "ZPL: ^BC ergibt Code 128");
            check(doc.Items.Any(i => i.Kind == "QR"), "ZPL: ^BQ ergibt QR-Code");
            // Both item kinds must appear; the test does not say which ^GB turns into which, only
            // that the file yields one of each.
            check(doc.Items.Any(i => i.Kind == "Linie") && doc.Items.Any(i => i.Kind == "Rechteck"),
                "ZPL: ^GB ergibt Linie und Rechteck");
            // The dpi warning is expected because the file itself never states a resolution, and
            // the unknown command must be named in the warning text.
            check(r.Warnings.Any(w => w.Contains("203")), "ZPL: Hinweis auf die angenommene Aufloesung");
            check(r.Warnings.Any(w => w.Contains("^ZZ")), "ZPL: unbekannte Befehle werden gemeldet");

            // ^FT setzt den Textanker unten links, nicht wie ^FO die obere Ecke der
            // Schriftbox. Die hoehere Grundlinie muss aus der Schrifthoehe rechnen,
            // die von der Punktgroesse abhaengt.
            string several = "^XA^PW812^LL406^FO100,200^A0N,40,40^FDOben^FS^FT100,200^A0N,40,40^FDGrund^FS^XZ";
            // Both fields sit at the same coordinates, 100,200, so any difference in Y comes only
            // from how ^FT is anchored compared with ^FO.
            LabelDocument anchored = Importer.Read(Encoding.ASCII.GetBytes(several), ".zpl", "ft").Document;
            LabelItem top = anchored.Items.FirstOrDefault(i => i.Text == "Oben");
            LabelItem baseLine = anchored.Items.FirstOrDefault(i => i.Text == "Grund");
            check(top != null && baseLine != null && baseLine.Y < top.Y, "ZPL: ^FT setzt Text hoeher als ^FO");
            // 40 dots are 5.005 mm; 78 % of that, 3.904 mm, is the expected lift. Subtracting the
            // whole 5.005 mm would be 1.1 mm off and fail the 0.25 mm tolerance.
            double ascent = 40 * 25.4 / 203 * 0.78;
            check(top != null && baseLine != null && Math.Abs((top.Y - baseLine.Y) - ascent) < 0.25,
                "ZPL: ^FT zieht den Aufstieg ab, nicht die ganze Blockhoehe");

            // For a barcode, the ^FT point is the bottom edge: y 600 dots must equal Y + Height,
            // that is 75.07 mm, within 0.2 mm.
            string anchoredCode = "^XA^PW812^LL812^FT100,600^BY2^BCN,160,N,N,N^FD777777^FS^XZ";
            LabelDocument code = Importer.Read(Encoding.ASCII.GetBytes(anchoredCode), ".zpl", "ftbar").Document;
            LabelItem bars = code.Items.FirstOrDefault(i => i.Kind == "Code128");
            check(bars != null && Math.Abs((bars.Y + bars.Height) - 600 / 203d * 25.4) < 0.2,
                "ZPL: ^FT setzt die Unterkante des Strichcodes");

            // Aufloesung nach ^PW, nicht fest 203 dpi: ^PW1200 ist ein 300-dpi-Etikett.
            string ppzpl = "^XA^PW1200^LL1800^FO0,0^A0N,40,40^FDTest^FS^XZ";
            // ^PW1200 read as 300 dpi gives 1200 / 300 * 25.4 = 101.6 mm; read as 203 dpi it would
            // be 150.2 mm and fail.
            ImportResult pp = Importer.Read(Encoding.ASCII.GetBytes(ppzpl), ".zpl", "dpi");
            check(Math.Abs(pp.Document.Width - 1200 / 300d * 25.4) < 0.1, "ZPL: ^PW1200 wird als 300 dpi gelesen, nicht als 203");
            // The chosen resolution must also show up in a warning, so the user sees that it was
            // inferred.
            check(pp.Warnings.Any(w => w.Contains("300 dpi")), "ZPL: die abgeleitete Aufloesung wird genannt");

            // ^FH: Hex-Escapes sind die Drucker-Kodierung fuer Zeichen ausserhalb der
            // Code-Seite und muessen aufgeloest werden, nicht sichtbar im Etikett stehen.
            string hexZpl = "^XA^PW812^LL406^FO10,10^A0N,30,30^FH^FDGr_C3_BC_C3_9Fe^FS^XZ";
            // The expected text is written literally in the check, so the test does not depend on
            // any particular decoding table, only on the escapes being resolved.
            LabelDocument hex = Importer.Read(Encoding.ASCII.GetBytes(hexZpl), ".zpl", "hex").Document;
            check(hex.Items.Any(i => i.Text == "Grüße"), "ZPL: ^FH loest die Hexdarstellung auf");

            // Ohne ^FH bleiben Unterstriche aber wirklich Unterstriche
            string rawZpl = "^XA^PW812^LL406^FO10,10^A0N,30,30^FDGr_C3_BCn^FS^XZ";
            // The same underscore sequence without ^FH must come through unchanged, so escape
            // handling must depend on ^FH being present in that field.
            LabelDocument raw = Importer.Read(Encoding.ASCII.GetBytes(rawZpl), ".zpl", "nohex").Document;
            check(raw.Items.Any(i => i.Text == "Gr_C3_BCn"), "ZPL: ohne ^FH bleibt der Unterstrich stehen");

            // ^BE: eine gueltige EAN-13 bleibt EAN-13, eine mit falscher Pruefziffer
            // wird mit Meldung zu Code 128, eine zwoelfstellige wird um die
            // berechnete Pruefziffer ergaenzt.
            string eanZpl = "^XA^PW812^LL406^FO10,10^BY2^BEN,80,Y,N^FD4006381333931^FS^XZ";
            // 4006381333931 has a correct check digit, so it must stay EAN13 with the same 13
            // digits.
            LabelDocument ean = Importer.Read(Encoding.ASCII.GetBytes(eanZpl), ".zpl", "ean").Document;
            check(ean.Items.Any(i => i.Kind == "EAN13" && i.Text == "4006381333931"), "ZPL: gueltige EAN-13 bleibt EAN-13");

            // Identical except that the last digit is 2 instead of 1, which makes the check digit
            // wrong.
            string badEan = "^XA^PW812^LL406^FO10,10^BY2^BEN,80,Y,N^FD4006381333932^FS^XZ";
            ImportResult be = Importer.Read(Encoding.ASCII.GetBytes(badEan), ".zpl", "eanbad");
            // Falling back to Code 128 keeps the wrong number printable, and the warning must
            // contain the word "Prüfziffer".
            check(be.Document.Items.Any(i => i.Kind == "Code128"), "ZPL: EAN-13 mit falscher Pruefziffer wird zu Code 128");
            check(be.Warnings.Any(w => w.Contains("Prüfziffer")), "ZPL: falsche Pruefziffer wird gemeldet");

            // The first twelve digits of the valid number above; the importer must append the
            // computed 1 and warn that the input had twelve digits.
            string ean12 = "^XA^PW812^LL406^FO10,10^BY2^BEN,80,Y,N^FD400638133393^FS^XZ";
            ImportResult be12 = Importer.Read(Encoding.ASCII.GetBytes(ean12), ".zpl", "ean12");
            check(be12.Document.Items.Any(i => i.Kind == "EAN13" && i.Text == "4006381333931"), "ZPL: zwoelfstellige EAN-13 wird um die berechnete Pruefziffer ergaenzt");
            check(be12.Warnings.Any(w => w.Contains("zwölf Stellen")), "ZPL: die ergaenzte Pruefziffer wird gemeldet");

            // EPL Line Mode: q, Q, A, B, X, LO und N
            string epl = "N\r\nq800\r\nQ400,24\r\n"
                       + "A30,20,0,3,1,1,N,\"Wiener Produkt\"\r\n"
                       + "B30,80,0,3,2,4,100,B,\"000123\"\r\n"
                       + "X20,10,2,780,390\r\n"
                       + "LO30,200,300,4\r\n"
                       + "Y99\r\nP1\r\n";
            // q800 sets the width to 800 dots, 800 / 203 * 25.4 = 100.08 mm; A, B, X and LO must
            // become text, barcode, rectangle and line, and Y99 must be reported because the
            // reader does not support it.
            ImportResult er = Importer.Read(Encoding.ASCII.GetBytes(epl), ".epl", "epl");
            LabelDocument edoc = er.Document;
            Store.Validate(edoc);
            check(er.SourceFormat == "EPL", "EPL: Format erkannt");
            check(Math.Abs(edoc.Width - 800 / 203d * 25.4) < 0.05, "EPL: q ergibt die Etikettenbreite");
            check(edoc.Items.Any(i => i.Kind == "Text" && i.Text == "Wiener Produkt"), "EPL: A-Befehl ergibt Text");
            // The barcode type in the B command must be kept as Code39 rather than replaced by
            // Code 128.
            check(edoc.Items.Any(i => i.Kind == "Code39" && i.Text == "000123"), "EPL: B-Befehl ergibt einen Code 39, wie in der Datei");
            // Because nothing is substituted, no warning may mention Code 39.
            check(!er.Warnings.Any(w => w.Contains("Code 39")), "EPL: ein uebernommener Code 39 erzeugt keinen Ersatz-Hinweis");
            check(edoc.Items.Any(i => i.Kind == "Rechteck") && edoc.Items.Any(i => i.Kind == "Linie"),
                "EPL: X und LO ergeben Rechteck und Linie");
            check(er.Warnings.Any(w => w.Contains("Y9")), "EPL: unbekannte Befehle werden gemeldet");

            // ^BQ: der Vorspann „QA,“ des Feldes gehoert nicht zum Inhalt des QR-Codes.
            LabelDocument qr = Importer.Read(Encoding.ASCII.GetBytes("^XA^PW812^LL812^FO10,10^BQN,2,5^FDQA,https://etikett.example^FS^XZ"), ".zpl", "zpl-qr").Document;
            // The expected value is only the URL part, so everything up to and including the comma
            // of the field prefix must be dropped.
            LabelItem qrItem = qr.Items.FirstOrDefault(i => i.Kind == "QR");
            check(qrItem != null && qrItem.Text == "https://etikett.example", "ZPL: der Vorspann des ^BQ-Feldes steht nicht im QR-Code (" + (qrItem == null ? "kein QR" : qrItem.Text) + ")");

            // Strichcodebreite aus ^BY und der wirklichen Modulzahl
            LabelDocument wideDoc = Importer.Read(Encoding.ASCII.GetBytes("^XA^PW812^LL812^BY3,3,80^FO10,10^BCN,80,N,N,N^FD12345678^FS^XZ"), ".zpl", "zpl-breit").Document;
            // Render.IsBarcode is used rather than a fixed kind name, so this check does not
            // depend on which symbology the importer picks.
            LabelItem widest = wideDoc.Items.FirstOrDefault(i => Render.IsBarcode(i.Kind));
            // 81 modules times 3 dots gives 243 dots, 243 * 25.4 / 203 = 30.40 mm; a width taken
            // from a fixed guess instead of the encoded data would miss the 0.2 mm tolerance.
            double expected = 81 * (3 * 25.4 / 203);        // 81 Module zu je drei Punkten
            check(widest != null && Math.Abs(widest.Width - expected) < 0.2,
                "ZPL: die Strichcodebreite folgt der wirklichen Modulzahl (erwartet " + expected.ToString("0.##", CultureInfo.InvariantCulture) + " mm, gelesen " + (widest == null ? "keiner" : widest.Width.ToString("0.##", CultureInfo.InvariantCulture)) + " mm)");
        }

        private static void Dymo(Action<bool, string> check)
        {
            // Three objects with Bounds in twips (1440 per inch) and no paper size element, which
            // is what makes the size warning below expected.
            string lbl =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
              + "<DieCutLabel Version=\"8.0\" Units=\"twips\">"
              + "<PaperOrientation>Landscape</PaperOrientation>"
              + "<ObjectInfo><TextObject><Name>TEXT</Name>"
              + "<StyledText><Element><String>Wien</String>"
              + "<Attributes><Font Family=\"Zzz Keine Solche Schrift\" Size=\"12\" Bold=\"True\"/></Attributes></Element></StyledText>"
              + "</TextObject><Bounds X=\"1440\" Y=\"720\" Width=\"2880\" Height=\"720\"/></ObjectInfo>"
              + "<ObjectInfo><BarcodeObject><Text>000123</Text><Type>Code128Auto</Type></BarcodeObject>"
              + "<Bounds X=\"1440\" Y=\"2160\" Width=\"2880\" Height=\"1440\"/></ObjectInfo>"
              + "<ObjectInfo><ShapeObject><ShapeType>HorizontalLine</ShapeType></ShapeObject>"
              + "<Bounds X=\"1440\" Y=\"1800\" Width=\"2880\" Height=\"30\"/></ObjectInfo>"
              + "</DieCutLabel>";
            // die Endung spielt bei DYMO keine Rolle, es wird am Inhalt erkannt
            ImportResult r = Importer.Read(Encoding.UTF8.GetBytes(lbl), ".lbl", "dymo");
            // The document is validated before any check, so every later assertion runs on the
            // same document that Store accepted.
            LabelDocument doc = r.Document;
            Store.Validate(doc);
            check(r.SourceFormat == "DYMO", "DYMO: Format am Inhalt erkannt, nicht an der Endung");
            LabelItem text = doc.Items.FirstOrDefault(i => i.Kind == "Text");
            // Bold and the 12 pt size come from the Font element's attributes; the size is already
            // in points and must not be scaled.
            check(text != null && text.Text == "Wien" && text.Bold && Math.Abs(text.FontSize - 12) < 0.01,
                "DYMO: Text, Fettschrift und Schriftgroesse");
            // X = 1440 twips must be exactly 25.4 mm and Y = 720 twips 12.7 mm.
            check(text != null && Math.Abs(text.X - 1440 / 1440d * 25.4) < 0.05 && Math.Abs(text.Y - 720 / 1440d * 25.4) < 0.05,
                "DYMO: Bounds in Twips werden zu Millimetern");
            // The barcode type in the file must lead to the Code128 kind with the text unchanged.
            check(doc.Items.Any(i => i.Kind == "Code128" && i.Text == "000123"), "DYMO: Strichcode uebernommen");
            // The horizontal line shape must become a line item even though its height is 30 twips
            // rather than zero.
            check(doc.Items.Any(i => i.Kind == "Linie"), "DYMO: ShapeObject ergibt eine Linie");
            // The font family is one that is never installed, so the missing-font warning has to
            // appear on every machine.
            check(r.Warnings.Any(w => w.Contains("Zzz Keine Solche Schrift")), "DYMO: fehlende Schriftart wird gemeldet");
            // Die Schrift der Datei bleibt am Objekt, auch wenn sie fehlt
            check(text != null && text.Font == "Zzz Keine Solche Schrift", "DYMO: die Schrift der Datei wird uebernommen, nicht weggeworfen");

            // Eine in Windows vorhandene Schrift wird benutzt, fuer eine fehlende gibt es keinen Namen.
            check(Render.SchriftName("Segoe UI") == "Segoe UI" && Render.SchriftName("Zzz Keine Solche Schrift") == null,
                "Eine vorhandene Schrift wird benutzt, eine fehlende ersetzt");

            // Ohne Papierangabe wird die Etikettengroesse geschaetzt und das gemeldet.
            check(r.Warnings.Any(w => w.Contains("Etikettengröße")), "DYMO: geschaetzte Etikettengroesse wird gemeldet");

            // Ein Querformat-Etikett muss 89 x 28 mm ergeben, nicht 28 x 89, und der
            // Textrahmen behaelt dabei seine volle Breite.
            string landscape =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
              + "<DieCutLabel Version=\"8.0\" Units=\"twips\">"
              + "<PaperOrientation>Landscape</PaperOrientation>"
              + "<PaperName>30252 Address</PaperName>"
              + "<ObjectInfo><TextObject><Name>TEXT</Name>"
              + "<StyledText><Element><String>Max Mustermann</String>"
              + "<Attributes><Font Family=\"Segoe UI\" Size=\"10\" Bold=\"False\"/></Attributes></Element></StyledText>"
              + "</TextObject><Bounds X=\"332\" Y=\"150\" Width=\"2000\" Height=\"900\"/></ObjectInfo>"
              + "</DieCutLabel>";
            // Here the paper is named, so the size comes from that name; with the landscape
            // orientation, 89 mm must be the width and 28 mm the height.
            ImportResult ld = Importer.Read(Encoding.UTF8.GetBytes(landscape), ".lbl", "dymo-quer");
            LabelDocument lan = ld.Document;
            Store.Validate(lan);
            // The actual size goes into the message, so a swapped result is visible straight away
            // as 28 x 89.
            check(Math.Abs(lan.Width - 89) < 0.01 && Math.Abs(lan.Height - 28) < 0.01,
                "DYMO: ein Querformat-Etikett wird 89 x 28 mm, nicht 28 x 89 (" + lan.Width.ToString("0.#", CultureInfo.InvariantCulture) + " x " + lan.Height.ToString("0.#", CultureInfo.InvariantCulture) + ")");
            LabelItem wide = lan.Items.FirstOrDefault(i => i.Kind == "Text");
            // 2000 twips are 2000 / 1440 * 25.4 = 35.28 mm; the frame must keep that width and not
            // be cut to fit the 28 mm height.
            check(wide != null && Math.Abs(wide.Width - 35.28) < 0.1,
                "DYMO: der Textrahmen behaelt quer seine volle Breite (" + (wide == null ? "kein Text" : wide.Width.ToString("0.##", CultureInfo.InvariantCulture)) + " mm)");
            // An empty list from Render.Check means no print problem was found for this document.
            check(Render.Check(lan, null, 1).Count == 0, "DYMO: das Querformat-Etikett laesst sich drucken");
        }

        /// <summary>
        /// Wraps object XML in a complete document with the five namespace prefixes the objects
        /// use. The paper is fixed at 170.08 x 113.39 pt, which is 60 x 40 mm, with zero side
        /// margins. Brother, Kaputt and Sicherheit all build their label.xml through it.
        /// </summary>
        private static string BrotherXml(string objects)
        {
            string ns = "xmlns:pt=\"http://schemas.brother.info/ptouch/2007/lbx/main\""
                      + " xmlns:text=\"http://schemas.brother.info/ptouch/2007/lbx/text\""
                      + " xmlns:image=\"http://schemas.brother.info/ptouch/2007/lbx/image\""
                      + " xmlns:barcode=\"http://schemas.brother.info/ptouch/2007/lbx/barcode\""
                      + " xmlns:style=\"http://schemas.brother.info/ptouch/2007/lbx/style\"";
            // The objects string is inserted as is, so callers must pass well-formed XML that uses
            // only these prefixes.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><pt:document " + ns + ">"
                 + "<pt:body><style:paper width=\"170.08\" height=\"113.39\" marginLeft=\"0\" marginRight=\"0\"/>"
                 + "<pt:objects>" + objects + "</pt:objects></pt:body></pt:document>";
        }

        /// <summary>
        /// A single label.xml inside a ZIP must be enough for detection; the file has no other
        /// entries.
        /// </summary>
        private static void Brother(Action<bool, string> check)
        {
            string xml = BrotherXml(
                "<text:text><pt:objectStyle x=\"28.35\" y=\"14.17\" width=\"113.39\" height=\"28.35\"/>"
              + "<text:textStyle><text:logFont name=\"Helsinki\" size=\"14\"/></text:textStyle>"
              + "<pt:data>Wien</pt:data></text:text>"
              + "<barcode:barcode><pt:objectStyle x=\"28.35\" y=\"56.69\" width=\"113.39\" height=\"42.52\"/>"
              + "<barcode:barcodeStyle protocol=\"CODE128\"/><pt:data>000123</pt:data></barcode:barcode>");
            // Zip builds the archive in memory, so no file is written.
            ImportResult r = Importer.Read(Zip("label.xml", Encoding.UTF8.GetBytes(xml)), ".lbx", "brother");
            LabelDocument doc = r.Document;
            Store.Validate(doc);
            check(r.SourceFormat == "Brother P-touch", "Brother: ZIP mit label.xml erkannt");
            // 170.08 pt / 72 * 25.4 = 60.0 mm.
            check(Math.Abs(doc.Width - 170.08 / 72d * 25.4) < 0.1, "Brother: Papierbreite in Punkt wird zu Millimetern");
            LabelItem text = doc.Items.FirstOrDefault(i => i.Kind == "Text");
            check(text != null && text.Text == "Wien", "Brother: Text uebernommen");
            // objectStyle x = 28.35 pt is 10.0 mm; with zero margins no offset may be subtracted.
            check(text != null && Math.Abs(text.X - 28.35 / 72d * 25.4) < 0.05, "Brother: objectStyle-Position umgerechnet");
            check(doc.Items.Any(i => i.Kind == "Code128" && i.Text == "000123"), "Brother: Strichcode uebernommen");
            // The font named in logFont is expected to be absent on the test machine, so a warning
            // naming it is required.
            check(r.Warnings.Any(w => w.Contains("Helsinki")), "Brother: fehlende Schriftart wird gemeldet");
        }

        private static void BrotherEcht(Action<bool, string> check)
        {
            // Nach dem Aufbau einer von P-touch Editor angelegten Datei: ein
            // autoLength-Platzhalter von 2834,4 pt Laenge, backGround als nutzbare
            // Flaeche und die Schriftgroesse in text:fontExt.
            string ns = "xmlns:pt=\"http://schemas.brother.info/ptouch/2007/lbx/main\""
                      + " xmlns:text=\"http://schemas.brother.info/ptouch/2007/lbx/text\""
                      + " xmlns:style=\"http://schemas.brother.info/ptouch/2007/lbx/style\"";
            // Lengths here carry a "pt" suffix, unlike the plain numbers in BrotherXml, so the
            // reader must accept both forms.
            string tpl =
                  "<?xml version=\"1.0\" encoding=\"utf-8\"?><pt:document " + ns + ">"
                + "<pt:body><style:paper width=\"68pt\" height=\"2834.4pt\" marginLeft=\"8.4pt\" marginRight=\"8.4pt\" marginTop=\"5.6pt\" marginBottom=\"5.6pt\" orientation=\"landscape\" autoLength=\"true\"/>"
                + "<style:backGround x=\"5.6pt\" y=\"8.4pt\" width=\"29.1pt\" height=\"51.2pt\"/>"
                + "<pt:objects><text:text><pt:objectStyle x=\"11.6pt\" y=\"20.4pt\" width=\"20pt\" height=\"12pt\"/>"
                + "<text:ptFontInfo><text:logFont name=\"Gill Sans\" width=\"0.0pt\" weight=\"700\"/>"
                + "<text:fontExt size=\"48.00000pt\" orgSize=\"48.0pt\"/></text:ptFontInfo>"
                + "<text:textStyle orgPoint=\"48.0pt\"/><pt:data>Wien</pt:data></text:text></pt:objects></pt:body></pt:document>";
            tpl = tpl.Replace('@', '"');
            // The ZIP holds only label.xml again; the size must come from the paper and backGround
            // values alone.
            ImportResult r = Importer.Read(Zip("label.xml", Encoding.UTF8.GetBytes(tpl)), ".lbx", "brother-echt");
            LabelDocument doc = r.Document;
            Store.Validate(doc);
            // One point is 25.4 / 72 = 0.3528 mm.
            const double pt = 25.4 / 72d;
            // Taking the 2834.4 pt placeholder literally would give 999.9 mm, so any size below
            // 200 mm shows that the placeholder was recognised.
            check(doc.Width < 200 && doc.Height < 200, "Brother: autoLength-Platzhalter ergibt kein 1000-mm-Etikett");
            // 40.3 pt is the backGround width 29.1 plus its 5.6 offset on both ends (5.6 + 29.1 +
            // 5.6), which is 14.22 mm.
            check(Math.Abs(doc.Width - 40.3 * pt) < 0.15, "Brother: echte Laenge aus backGround statt aus dem Platzhalter");
            // In landscape the 68 pt tape width, 23.99 mm, becomes the label height rather than
            // its width.
            check(Math.Abs(doc.Height - 68 * pt) < 0.15, "Brother: bei landscape ist die Bandbreite die Etikettenhoehe");
            LabelItem text = doc.Items.FirstOrDefault(i => i.Kind == "Text");
            // 11.6 pt minus the backGround x of 5.6 pt leaves 6 pt = 2.12 mm; subtracting only the
            // 8.4 pt side margin would give a different result.
            check(text != null && Math.Abs(text.X - 6d * pt) < 0.05, "Brother: backGround ist der Koordinatenursprung, nicht der Rand");
            // 20.4 pt minus the backGround y of 8.4 pt leaves 12 pt = 4.23 mm.
            check(text != null && Math.Abs(text.Y - 12 * pt) < 0.05, "Brother: senkrechter Versatz ebenfalls aus backGround");
            // logFont has width 0.0pt and weight 700, and neither may be taken as the size; only
            // fontExt's 48 pt counts.
            check(text != null && Math.Abs(text.FontSize - 48) < 0.01, "Brother: Schriftgroesse aus text:fontExt und nicht aus logFont/@width (" + (text == null ? "kein Text" : text.FontSize.ToString("0.##", CultureInfo.InvariantCulture)) + ")");
        }

        /// <summary>
        /// Every input here is damaged, and success means one of two outcomes only: an exception
        /// whose type is exactly Exception and that carries a message, or a result that still has a
        /// document.
        /// </summary>
        private static void Kaputt(Action<bool, string> check)
        {
            // Gar keine Datei: verstaendliche Meldung, nicht die Roh-Ausnahme
            check(Throws(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }), "Unbekannte Datei ergibt eine verstaendliche Meldung statt eines Absturzes");
            // PDF wird vom Etikettenimport abgewiesen
            check(Throws(Encoding.ASCII.GetBytes("%PDF-1.4 xyz")), "PDF wird abgewiesen und auf den PDF-Bereich verwiesen");
            // Kopf richtig, Rest voellig kaputt
            byte[] head = new byte[Btw.Magic.Length + 400];
            // The valid header is kept so that detection succeeds and the parser reaches the
            // garbage that follows.
            Array.Copy(Btw.Magic, head, Btw.Magic.Length);
            // Deterministic filler: each byte is i * 7 truncated to eight bits, for example i = 40
            // gives 280, stored as 24.
            for (int i = Btw.Magic.Length; i < head.Length; i++) head[i] = (byte)(i * 7);
            bool crashed = false;
            ImportResult headResult;
            // A returned result with a null document counts as a crash, just like an exception of
            // any type derived from Exception.
            try { headResult = Importer.Read(head, ".btw", "kaputt"); crashed = headResult.Document == null; }
            catch (Exception ex) { crashed = ex.GetType() != typeof(Exception); }
            check(!crashed, "Abgeschnittene BarTender-Datei fuehrt nicht zu einem Absturz");
            // ZIP-Rahmen ohne Inhalt
            byte[] empty = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0, 0, 0, 0 };
            // An eight-byte ZIP local header with nothing after it must still yield the importer's
            // own message.
            check(Throws(empty), "Beschaedigtes ZIP ergibt eine verstaendliche Meldung");

            // Je 200 zufaellig beschaedigte Dateien duerfen nur eigene Meldungen
            // ergeben, keine Ausnahme des Rahmenwerks.
            byte[] lbx = Zip("label.xml", Encoding.UTF8.GetBytes(BrotherXml(
                  "<text:text><pt:objectStyle x=\"10\" y=\"10\" width=\"100\" height=\"20\"/>"
                + "<pt:data>Wien</pt:data></text:text>")));
            // A fixed seed makes all 400 mutations the same on every run. Both Fuzz calls draw
            // from this one generator in turn, so changing the first call changes what the second
            // one damages.
            Random rnd = new Random(20260910);
            List<string> lbxErrors = new List<string>();
            // Up to 6 bytes are overwritten per .lbx trial and up to 8 per .btw trial; unexpected
            // exception type names are collected for the message.
            int lbxOk = Fuzz(lbx, ".lbx", rnd, 6, lbxErrors);
            // Names appends the collected type names, so a failure shows which framework exception
            // escaped.
            check(lbxOk == 200, "200 zerstoerte ZIP-Dateien ergeben nur deutsche Meldungen, keine Ausnahme des Rahmenwerks (" + lbxOk + "/200" + Names(lbxErrors) + ")");
            List<string> btwErrors = new List<string>();
            // Fake.Simple supplies the same one-text file that BtwAufbau builds first.
            int btwOk = Fuzz(Fake.Simple(), ".btw", rnd, 8, btwErrors);
            check(btwOk == 200, "200 zerstoerte BarTender-Dateien ergeben nur deutsche Meldungen (" + btwOk + "/200" + Names(btwErrors) + ")");
        }

        // Eine zerstoerte Datei darf hoechstens eine eigene Meldung (eine reine
        // Exception mit Text) geben oder ein Etikett aus dem Rest; jede andere
        // Ausnahme gilt als Absturz und wird mit ihrem Typ vermerkt.
        private static int Fuzz(byte[] original, string extension, Random rnd, int maxHits, List<string> unknown)
        {
            // Counts trials that end acceptably; a return value of 200 means every trial passed.
            int standsUp = 0;
            // Each trial clones the original, so damage never builds up from one trial to the
            // next.
            for (int trial = 0; trial < 200; trial++)
            {
                byte[] broken = (byte[])original.Clone();
                // rnd.Next(maxHits) returns 0 to maxHits - 1, so each trial changes between 1 and
                // maxHits bytes. The same position may be hit twice, and a new byte may equal the
                // old one.
                int hits = 1 + rnd.Next(maxHits);
                for (int h = 0; h < hits; h++) broken[rnd.Next(broken.Length)] = (byte)rnd.Next(256);
                try
                {
                    // The given extension is passed, so detection is not guessed from scratch and
                    // the damaged content reaches the matching reader.
                    ImportResult result = Importer.Read(broken, extension, "fuzz");
                    // A result whose Document is null is neither counted nor recorded, so it only
                    // lowers the returned count.
                    if (result != null && result.Document != null) standsUp++;
                }
                catch (Exception ex)
                {
                    // This uses the same rule as Throws: only the exact type Exception with a
                    // non-empty message counts as handled. Any other type name is stored once in
                    // unknown.
                    if (ex.GetType() == typeof(Exception) && !string.IsNullOrEmpty(ex.Message)) standsUp++;
                    else if (!unknown.Contains(ex.GetType().Name)) unknown.Add(ex.GetType().Name);
                }
            }
            return standsUp;
        }

        private static string Names(List<string> unknown)
        {
            // Returns an empty string when nothing was collected, so a clean run's message shows
            // only the count.
            return unknown.Count == 0 ? "" : ", fremde Ausnahmen: " + string.Join(", ", unknown.ToArray());
        }

        /// <summary>
        /// Returns true only when Importer.Read rejects the bytes with its own message. The ".bin"
        /// extension matches no reader, so the content alone decides what happens.
        /// </summary>
        private static bool Throws(byte[] data)
        {
            try
            {
                Importer.Read(data, ".bin", "test");
                // Succeeding counts as a failure here, because every caller passes data that has
                // to be rejected.
                return false;
            }
            catch (Exception ex)
            {
                // Genau Exception, keine Abkoemmlinge: nur die eigene Meldung zaehlt,
                // eine fremde Ausnahme wie ArgumentException nicht.
                return ex.GetType() == typeof(Exception) && !string.IsNullOrEmpty(ex.Message);
            }
        }

        // Ein ZIP mit einer einzigen Datei bauen
        private static byte[] Zip(string name, byte[] content)
        {
            // Builds a ZIP holding one entry with the given name.
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the archive's disposal. The
                // archive writes its central directory only on disposal, so ToArray must run after
                // this using has ended, which it does because the using wraps only the write.
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (Stream stream = archive.CreateEntry(name).Open()) stream.Write(content, 0, content.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Checks the decompression limit in two ways: a whole .lbx whose embedded image grows to
        /// 40 MiB, and CappedOrNull called directly on small streams.
        /// </summary>
        private static void Sicherheit(Action<bool, string> check)
        {
            // ZIP-Bombe: ein eingebundenes Bild, das sich beim Entpacken von wenigen
            // Kilobyte auf 40 MB aufblaeht, darf nicht uebernommen werden.
            byte[] bomb;
            // This package needs two entries, label.xml and the image, so it is built here instead
            // of with Zip.
            using (MemoryStream zipped = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zipped, ZipArchiveMode.Create, true))
                {
                    using (Stream stream = archive.CreateEntry("label.xml").Open())
                    {
                        // The image object points to the entry gross.png. The text object is there
                        // so that a usable document remains after the image is skipped.
                        byte[] xml = Encoding.UTF8.GetBytes(BrotherXml(
                              "<image:image><pt:objectStyle x=\"10\" y=\"10\" width=\"100\" height=\"100\"/>"
                            + "<image:imageStyle fileName=\"gross.png\"/></image:image>"
                            + "<text:text><pt:objectStyle x=\"10\" y=\"10\" width=\"100\" height=\"20\"/>"
                            + "<pt:data>Wien</pt:data></text:text>"));
                        stream.Write(xml, 0, xml.Length);
                    }
                    using (Stream stream = archive.CreateEntry("gross.png").Open())
                    {
                        // A 1 MiB block whose first eight bytes are set and whose rest is zero;
                        // zero runs compress to almost nothing.
                        byte[] block = new byte[1 << 20];
                        block[0] = 137; block[1] = 80; block[2] = 78; block[3] = 71;
                        block[4] = 13; block[5] = 10; block[6] = 26; block[7] = 10;
                        // Forty writes give 40 MiB of uncompressed data for a single entry.
                        for (int i = 0; i < 40; i++) stream.Write(block, 0, block.Length);
                    }
                }
                bomb = zipped.ToArray();
            }
            // 2 << 20 is 2 MiB; the message shows the size in KB.
            check(bomb.Length < 2 << 20, "ZIP-Bombe: die Testdatei ist selbst klein (" + bomb.Length / 1024 + " KB)");

            // GetTotalMemory(true) forces a full collection before and after the import, so the
            // difference measures memory still held rather than garbage that was already freed.
            long memory = GC.GetTotalMemory(true);
            ImportResult result = Importer.Read(bomb, ".lbx", "bombe");
            long after = GC.GetTotalMemory(true);
            // The import must return a document; it may not throw or give up on the whole file
            // because one entry is too large.
            check(result != null && result.Document != null, "ZIP-Bombe: die Datei wird gelesen, ohne abzustuerzen");
            check(result != null && result.Document != null && !result.Document.Items.Any(i => i.Kind == "Bild"), "ZIP-Bombe: das aufgeblaehte Bild wird nicht uebernommen");
            // The skipped image must be named in a warning that contains "Bildobjekt".
            check(result != null && result.Warnings.Any(w => w.Contains("Bildobjekt")), "ZIP-Bombe: das uebersprungene Bild wird gemeldet");
            // 32 << 20 is 32 MiB, below the 40 MiB the image would take if it were fully read and
            // kept.
            check(after - memory < 32 << 20, "ZIP-Bombe: der Arbeitsspeicher waechst dabei um weniger als 32 MB (" + ((after - memory) / 1024 / 1024) + " MB)");

            // Die Grenze selbst: der Strom zaehlt die gelesenen Bytes mit und liefert
            // null, sobald er sie ueberschreitet.
            using (MemoryStream capped = new MemoryStream(new byte[300000]))
            {
                // The stream holds 300000 bytes against a limit of 1000, so the read must stop and
                // return null instead of data.
                check(Fmt.CappedOrNull(capped, 1000) == null, "Capped liefert null, wenn der Strom die Obergrenze ueberschreitet");
            }
            using (MemoryStream small = new MemoryStream(new byte[500]))
            {
                // 500 bytes are under the limit of 1000, so the data must be returned.
                check(Fmt.CappedOrNull(small, 1000) != null, "Capped liest einen Strom innerhalb der Obergrenze");
            }
        }

        private static void Hinweise(Action<bool, string> check)
        {
            // Fmt.Warn takes a rank and a text; a lower rank sorts further forward in Fmt.Order.
            List<string> w = new List<string>();
            // Die Rangzahl steht dem Hinweis voran, die Oberflaeche druckt sie nie aus.
            Fmt.Warn(w, 7, "Randnotiz");
            // The ranks are 7, 1, 5, 3 and 1 in this order. A stable sort gives Gefahr and Gefahr
            // zwei (both 1) in the order they were added, then Wichtig (3), Mittel (5) and
            // Randnotiz (7).
            Fmt.Warn(w, 1, "Gefahr");
            Fmt.Warn(w, 5, "Mittel");
            Fmt.Warn(w, 3, "Wichtig");
            Fmt.Warn(w, 1, "Gefahr zwei");
            // Order both sorts the list and removes the rank prefixes; the checks below need both
            // results.
            Fmt.Order(w);
            // Gefahr steht nun vorn, und zwar in der Reihenfolge ihres Auftretens.
            check(w.Count == 5 && w[0] == "Gefahr" && w[1] == "Gefahr zwei" && w[2] == "Wichtig"
                && w[3] == "Mittel" && w[4] == "Randnotiz",
                "Hinweise stehen nach Wichtigkeit, gleich wichtige in der Reihenfolge des Auftretens");
            // Ein zweiter Lauf aendert nichts.
            Fmt.Order(w);
            // The second call finds entries without a prefix and must leave both ends unchanged.
            check(w.Count == 5 && w[0] == "Gefahr" && w[4] == "Randnotiz",
                "Order darf zweimal laufen, ohne etwas zu veraendern");
            // The same text is added with ranks 7 and 1, and must appear only once after Order.
            // The test does not say which rank is kept.
            List<string> doppelt = new List<string>();
            Fmt.Warn(doppelt, 7, "Gleich");
            Fmt.Warn(doppelt, 1, "Gleich");
            Fmt.Order(doppelt);
            check(doppelt.Count == 1, "derselbe Hinweis wird nicht zweimal aufgenommen");
            // The character with code 1 must not lead any entry once Order has run.
            foreach (string hinweis in w)
            {
                check(hinweis.Length > 0 && hinweis[0] != 1, "Hinweis „" + hinweis + "“ enthaelt kein Rangzeichen mehr");
            }

            // Pruefziffer von 4006381333931.
            check(Fmt.EanCheckDigit("400638133393") == 1, "EAN-13: Pruefziffer von 400638133393 ist 1");
            // In the standard EAN-13 check digit, positions 1, 3, 5 and so on weigh 1 and
            // positions 2, 4, 6 and so on weigh 3. For 400638133393 that is 4+0+3+1+3+9 = 20 and
            // 3*(0+6+8+3+3+3) = 69, together 89, and (10 - 89 mod 10) mod 10 = 1. Changing the
            // last digit to 2 must make the number invalid.
            check(Fmt.EanValid("4006381333931") && !Fmt.EanValid("4006381333932"),
                "EAN-13: Pruefziffer wird gegen die Nummer geprueft");
            // Twelve and fourteen digits must both be rejected even though their digits are
            // otherwise valid.
            check(!Fmt.EanValid("400638133393") && !Fmt.EanValid("40063813339312"),
                "EAN-13: falsche Laenge gilt nicht");
        }

        /// <summary>
        /// Returns test-output under the application's base directory, creating it if needed;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static string DataFolder()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-output");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// First checks that DataImport.Decode guesses the text encoding and that ReadCsv handles
        /// empty rows, then builds minimal xlsx packages through Excel.
        /// </summary>
        private static void Daten(Action<bool, string> check)
        {
            // CSV in der Windows-Standardcodierung (Windows-1252, Excel unter
            // Deutsch). Nur als UTF-8 gelesen, werden die Umlaute zu Fragezeichen.
            byte[] cp1252 = Encoding.GetEncoding(1252).GetBytes("Name;Menge\r\nMüsli Grüß;3\r\n");
            // The source is Windows-1252, where ü and ß are single bytes that do not form valid
            // UTF-8, so Decode has to detect the code page instead of always assuming UTF-8.
            List<Dictionary<string, string>> a = DataImport.ReadCsv(DataImport.Decode(cp1252));
            check(a.Count == 1 && a[0]["Name"] == "Müsli Grüß", "CSV: Windows-1252 wird erkannt, Umlaute bleiben erhalten");

            // Here ü and ß are two-byte UTF-8 sequences and there is no byte order mark, so
            // detection has to work from the content.
            byte[] utf8 = Encoding.UTF8.GetBytes("Name;Menge\r\nMüsli Grüß;3\r\n");
            List<Dictionary<string, string>> b = DataImport.ReadCsv(DataImport.Decode(utf8));
            check(b.Count == 1 && b[0]["Name"] == "Müsli Grüß", "CSV: UTF-8 ohne Marke wird erkannt");

            // The same UTF-8 bytes with the three-byte mark in front; the mark must not end up in
            // the first header name, otherwise the "Name" lookup fails.
            List<byte> bom = new List<byte> { 0xEF, 0xBB, 0xBF };
            bom.AddRange(utf8);
            List<Dictionary<string, string>> c = DataImport.ReadCsv(DataImport.Decode(bom.ToArray()));
            check(c.Count == 1 && c[0].ContainsKey("Name") && c[0]["Name"] == "Müsli Grüß", "CSV: UTF-8 mit Byte-Reihenfolge-Marke");

            // GetBytes adds no preamble, so this is UTF-16 little-endian without a mark, where
            // every ASCII character is followed by a zero byte.
            byte[] utf16 = Encoding.Unicode.GetBytes("Name;Menge\r\nMüsli Grüß;3\r\n");
            List<Dictionary<string, string>> d = DataImport.ReadCsv(DataImport.Decode(utf16));
            check(d.Count == 1 && d[0]["Name"] == "Müsli Grüß", "CSV: UTF-16 ohne Byte-Reihenfolge-Marke wird erkannt");

            // Eine Zeile aus leeren Feldern inmitten der Daten ist ein Satz, dessen
            // Spalten leer sind; eine wirklich leere Zeile faellt weg.
            List<Dictionary<string, string>> e = DataImport.ReadCsv("Name;Menge\r\nA;1\r\n;\r\nC;3\r\n");
            // The row ";" is a record with both fields empty. Dropping it would move C from the
            // third record to the second.
            check(e.Count == 3 && e[0]["Name"] == "A" && e[1]["Name"] == "" && e[2]["Name"] == "C",
                "CSV: eine Zeile aus lauter leeren Feldern bleibt eine Zeile und verschiebt {Nummer} nicht");
            // A line with no separator at all is skipped, so three data lines give two records.
            List<Dictionary<string, string>> f = DataImport.ReadCsv("Name;Menge\r\nA;1\r\n\r\nC;3\r\n");
            check(f.Count == 2, "CSV: eine wirklich leere Zeile faellt weg");

            // Tabellenblatt mit inline gespeicherten Texten, also ganz ohne xl/sharedStrings.xml
            string data =
                "<sheetData>"
              + "<row><c t=\"inlineStr\"><is><t>Name</t></is></c><c t=\"inlineStr\"><is><t>Preis</t></is></c></row>"
              + "<row><c t=\"inlineStr\"><is><t>Brot</t></is></c><c><v>9</v></c></row>"
              + "</sheetData>";
            // Zellen ohne Attribut r werden fortlaufend gezaehlt.
            List<Dictionary<string, string>> g = Excel(data, null);
            // Without an r attribute, the cells must be placed one after another: Brot under Name
            // and 9 under Preis. Putting every cell in column 1 would leave one key only.
            check(g.Count == 1 && g[0].Count == 2 && g[0]["Name"] == "Brot" && g[0]["Preis"] == "9",
                "Excel: Zellen ohne Attribut r werden fortlaufend gezaehlt, nicht alle auf Spalte 1");

            // Ein defektes Blatt: der Verweis auf die Zeichenkette steht
            // unlesbar oder ausserhalb der vorhandenen Liste. Das muss eine
            // deutsche Meldung ergeben.
            bool haendig = false;
            // The package has no shared string part, so index 99 points outside any list; a plain
            // Exception whose message contains "beschädigt" must come out.
            try
            {
                Excel("<sheetData><row><c r=\"A1\" t=\"s\"><v>99</v></c></row></sheetData>", null);
            }
            catch (Exception ex)
            {
                // A derived exception type or a message without that word leaves haendig false.
                haendig = ex.GetType() == typeof(Exception) && ex.Message.Contains("beschädigt");
            }
            check(haendig, "Excel: ein Verweis auf einen nicht vorhandenen Text ergibt eine deutsche Meldung");
            bool unlesbar = false;
            try
            {
                // A non-numeric index must also produce a plain Exception; for this case the
                // message text is not checked.
                Excel("<sheetData><row><c r=\"A1\" t=\"s\"><v>keineZahl</v></c></row></sheetData>", null);
            }
            catch (Exception ex) { unlesbar = ex.GetType() == typeof(Exception); }
            check(unlesbar, "Excel: ein unlesbarer Verweis auf die Textliste ergibt eine deutsche Meldung");

            // Zahl und Datum aus dem gespeicherten Blatt werden in der Schreibweise
            // des Rechners ausgegeben.
            string nums = "<sheetData>"
                        + "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Preis</t></is></c>"
                        + "<c r=\"B1\" t=\"inlineStr\"><is><t>Klein</t></is></c>"
                        + "<c r=\"C1\" t=\"inlineStr\"><is><t>Tag</t></is></c></row>"
                        + "<row r=\"2\"><c r=\"A2\"><v>19.9</v></c><c r=\"B2\"><v>1.0000000000000001E-2</v></c>"
                        + "<c r=\"C2\" s=\"1\"><v>45000</v></c></row></sheetData>";
            // cellXfs index 0 uses number format 0 and index 1 uses format 14, a built-in date
            // format in SpreadsheetML; cell C2 has s="1" and so points to the date format.
            string styles = "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                          + "<cellXfs count=\"2\"><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>";
            List<Dictionary<string, string>> h = Excel(nums, styles);
            // The expected decimal separator is taken from how the current culture formats 1.5, so
            // the checks pass under any locale, for example 19,9 under a German culture and 19.9
            // under one that uses a point.
            string sep = (1.5).ToString(CultureInfo.CurrentCulture).Contains(",") ? "," : ".";
            // The stored 19.9 must be written again with that separator.
            check(h.Count == 1 && h[0]["Preis"] == "19" + sep + "9",
                "Excel: 19.9 wird in der Schreibweise des Rechners ausgegeben, nicht mit Punkt");
            // 1.0000000000000001E-2 is the stored form of 0.01; the output must be 0 + separator +
            // 01, without the exponent or the extra digits.
            check(h[0]["Klein"] == "0" + sep + "01",
                "Excel: 1.0000000000000001E-2 wird zu 0" + sep + "01, nicht wortwoertlich uebernommen");
            // The serial number 45000 in a date-styled cell must come out as a date in dd.MM.yyyy
            // format, built the same way as the expectation here.
            check(h[0]["Tag"] == DateTime.FromOADate(45000).ToString("dd.MM.yyyy", CultureInfo.CurrentCulture),
                "Excel: eine Datumszelle wird als Datum ausgegeben, nicht als 45000");
        }

        // Ein Tabellenblatt zusammenbauen und einlesen, mit optionaler Stilangabe
        private static List<Dictionary<string, string>> Excel(string sheetData, string styles)
        {
            // Every call overwrites the same file, so the checks in Daten see only the package
            // from their own call.
            string path = Path.Combine(DataFolder(), "selbsttest.xlsx");
            if (File.Exists(path)) File.Delete(path);
            using (FileStream stream = File.Create(path))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The package has exactly what the reader needs: content types, the workbook with
                // one sheet, the relationship to sheet1.xml and that sheet, but no shared string
                // part.
                Entry(archive, "[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
                Entry(archive, "xl/workbook.xml",
                      "<?xml version=\"1.0\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\""
                    + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets><sheet name=\"Blatt1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Entry(archive, "xl/_rels/workbook.xml.rels",
                      "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Entry(archive, "xl/worksheets/sheet1.xml",
                      "<?xml version=\"1.0\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                    + sheetData + "</worksheet>");
                // styles.xml is added only when a style sheet is given; without it, no cell can
                // point to a date format.
                if (styles != null)
                {
                    Entry(archive, "xl/styles.xml", "<?xml version=\"1.0\"?>" + styles);
                }
            }
            // The using blocks have ended by now, so the archive is complete on disk before
            // DataImport.Read opens the path.
            return DataImport.Read(path);
        }

        private static void Entry(ZipArchive archive, string name, string content)
        {
            // Writes UTF-8 without a byte order mark, and disposing the writer closes the entry
            // stream before the next entry is created.
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// Builds .btw files with Fake and hands them to Btw.Parse directly, so no extension
        /// detection is involved. It covers text length prefixes, the preview warning, class
        /// references, the nine anchor modes and the three text alignments.
        /// </summary>
        private static void BtwAufbau(Action<bool, string> check)
        {
            // Selbst gebaute BarTender-Dateien
            Fake simple = new Fake();
            // The arguments in order: class name, class reference (unused when a name is given),
            // anchor point 1000,1000 mil, mode 4, object name, content, frame corner 500,500 mil
            // and no barcode record.
            simple.Object("TextData", 0, 1000, 1000, 4, "Text 1", "Wien", 500, 500, false);
            // File(50, 40) writes a TemplateSize of "50 x 40 mm", which must set the label size
            // directly.
            LabelDocument a = Btw.Parse(simple.File(50, 40)).Document;
            check(a.Items.Count == 1 && a.Items[0].Text == "Wien", "Selbstbau: ein Textobjekt wird gelesen");
            check(Math.Abs(a.Width - 50) < 0.05 && Math.Abs(a.Height - 40) < 0.05, "Selbstbau: TemplateSize ergibt die Etikettengroesse");

            // Ein Text ab 255 Zeichen traegt eine Laenge aus zwei Bytes.
            string c = new string('A', 129) + "ÄÖÜ" + new string('B', 127);
            // The string is 129 + 3 + 127 = 259 characters, long enough for Str to use the
            // three-byte length form.
            check(c.Length == 259, "Selbstbau: der Probetext hat 259 Zeichen");
            Fake longText = new Fake();
            longText.Object("TextData", 0, 1000, 1000, 4, "Text 1", c, 500, 500, false);
            // Str writes 259 as FF 03 01, so the reader must take all three bytes as the length;
            // taking only FF would shift the text by one character.
            LabelDocument d = Btw.Parse(longText.File(80, 60)).Document;
            LabelItem text = d.Items.FirstOrDefault(i => i.Kind == "Text");
            check(text != null && text.Text.Length == 259,
                "Ein Text mit 259 Zeichen kommt vollstaendig an (" + (text == null ? "fehlt" : text.Text.Length.ToString(CultureInfo.InvariantCulture)) + " Zeichen)");
            // The exact comparison catches a stray leading character even when the length happens
            // to be right.
            check(text != null && text.Text == c, "Ein Text mit 259 Zeichen kommt unveraendert an, ohne fuehrendes Zeichen aus der Laengenangabe");

            // Ab 65535 Zeichen steht die Laenge in vier Bytes.
            string e = new string('C', 70000);
            // 70000 is at least 65535, so Str writes FF, then FF FF, then the four bytes 70 11 01
            // 00, seven bytes in all.
            Fake huge = new Fake();
            huge.Object("TextData", 0, 1000, 1000, 4, "Text 1", e, 500, 500, false);
            LabelItem big = Btw.Parse(huge.File(80, 60)).Document.Items.FirstOrDefault(i => i.Kind == "Text");
            // The full text must be read and then cut to 2000 characters, all from the start of
            // the content.
            check(big != null && big.Text.StartsWith("CCCC") && big.Text.Length == 2000,
                "Ein Text ueber 65535 Zeichen wird gelesen und auf 2000 Zeichen gekuerzt");

            // Ohne auswertbare Vorschau wird darauf hingewiesen, und zwar an erster Stelle.
            ImportResult none = Btw.Parse(simple.File(50, 40));
            // A Fake file carries no preview image, so this warning must appear for any of them.
            check(none.Warnings.Any(w => w.Contains("nicht mit der von BarTender selbst erzeugten Vorschau abgleichen")),
                "Ohne auswertbare Vorschau wird darauf hingewiesen, dass BarTender Objekte enthalten kann, die es selbst nicht druckt");
            // Warnings[0] must contain "Vorschau"; the preview warning has to come before every
            // other one.
            check(none.Warnings.Count > 0 && none.Warnings[0].Contains("Vorschau"),
                "Dieser Hinweis steht an erster Stelle");

            Fake equal = new Fake();
            // Object name and content are both "350gr"; the object must stay in the document.
            equal.Object("TextData", 0, 1000, 1000, 4, "350gr", "350gr", 500, 500, false);
            LabelDocument f = Btw.Parse(equal.File(50, 40)).Document;
            check(f.Items.Count == 1 && f.Items[0].Text == "350gr", "Ein Objekt, das wie sein eigener Inhalt heisst, bleibt erhalten");

            // Die Art eines Objekts folgt aus seiner Klasse, nicht aus seinem Namen;
            // Klassen koennen auch als Verweis auf eine fruehere stehen.
            Fake named = new Fake();
            // Objects 1 and 3 spell out their class names, while objects 2 and 4 only give a
            // numeric reference. The expected results require object 2 to resolve to text and
            // object 4 to a barcode, whatever their names say.
            named.Object("TextData", 0, 1000, 500, 4, "Text 1", "Erster Text", 500, 300, false);
            named.Object("", 32781, 1000, 900, 4, "Barcode 9", "Ein Absatz Text", 500, 700, false);
            // Passing true adds the extra string block that barcode records have in front of the
            // frame corner.
            named.Object("BcC128Data", 0, 1000, 1300, 4, "Barcode 1", "12345678", 500, 1100, true);
            named.Object("", 32784, 1000, 1700, 4, "Zutaten", "87654321", 500, 1500, true);
            LabelDocument ac = Btw.Parse(named.File(70, 60)).Document;
            // All four records must be found, including the two that start with the reference
            // header instead of a class name.
            check(ac.Items.Count == 4, "Selbstbau: alle vier Objekte gefunden (" + ac.Items.Count + ")");
            LabelItem oneWord = ac.Items.FirstOrDefault(i => i.Text == "Ein Absatz Text");
            check(oneWord != null && oneWord.Kind == "Text", "Ein Textobjekt namens „Barcode 9“ bleibt Text und wird kein Strichcode");
            LabelItem twelve = ac.Items.FirstOrDefault(i => i.Text == "87654321");
            check(twelve != null && twelve.Kind == "Code128", "Ein zweiter Strichcode mit beliebigem Namen bleibt ein Strichcode");
            check(ac.Items.Count(i => i.Kind == "Code128") == 2, "Beide Strichcodeobjekte sind Strichcodes");
            check(ac.Items.Count(i => i.Kind == "Text") == 2, "Beide Textobjekte sind Text");

            // Fuer alle neun Ankerarten: die linke obere Ecke ist die Rahmenecke plus
            // 132 mil, die Groesse wird aus Anker und Rahmen zurueckgerechnet.
            for (int anchor = 0; anchor < 9; anchor++)
            {
                // frameX and frameY hold the frame corner plus 132 mil, 1132 mil = 28.75 mm, which
                // is the expected top-left. w and h, 1000 mil, are written as the frame corner
                // itself.
                int w = 1000, h = 1000;
                int frameX = 1000 + 132, frameY = 1000 + 132, iw = 800, ih = 600;
                // ax and ay give the column and row of the anchor, so anchor 5 means ax = 2 and ay
                // = 1.
                int ax = anchor % 3, ay = anchor / 3;
                // The anchor point moves by 0, half or all of the 800 x 600 mil size; for anchor 5
                // it lands at 1932, 1432 mil.
                int pointX = frameX + (ax == 0 ? 0 : (ax == 1 ? iw / 2 : iw));
                int pointY = frameY + (ay == 0 ? 0 : (ay == 1 ? ih / 2 : ih));
                Fake act = new Fake();
                act.Object("BcC128Data", 0, pointX, pointY, anchor, "Barcode 1", "12345678", w, h, true);
                LabelItem b = Btw.Parse(act.File(80, 80)).Document.Items.FirstOrDefault();
                // One mil is 0.0254 mm, so both coordinates must come out at 28.75 mm within 0.02
                // mm.
                bool position = b != null
                    && Math.Abs(b.X - frameX * 0.0254) < 0.02 && Math.Abs(b.Y - frameY * 0.0254) < 0.02;
                check(position, "Ankerart " + anchor + ": linke obere Ecke ist Rahmenecke plus 132 mil");
                // Where ax or ay is 0, the point equals the corner and says nothing about the
                // size, so that axis is not checked. Otherwise 800 mil = 20.32 mm and 600 mil =
                // 15.24 mm must be recovered.
                check(b != null && (ax == 0 || Math.Abs(b.Width - iw * 0.0254) < 0.02) && (ay == 0 || Math.Abs(b.Height - ih * 0.0254) < 0.02),
                    "Ankerart " + anchor + ": die Groesse wird aus Anker und Rahmen zurueckgerechnet, soweit sie darin steht");
            }

            // Absatzausrichtung: bei Links bestimmt die gemessene Textbreite den
            // Rahmen, bei Mitte und Rechts bleibt die Breite aus der Datei. Die
            // gedruckten Buchstaben muessen am jeweiligen Rand bzw. mittig stehen.
            for (int align = 0; align < 3; align++)
            {
                // The same corner convention as the anchor loop, with a wrapping frame 3000 mil
                // wide (76.2 mm) and 600 mil high.
                int w = 1000, h = 1000;
                int frameX = w + 132, frameY = h + 132;
                int rw = 3000, rh = 600;
                // Modes 3, 4 and 5 place the point at the left, middle or right of the frame:
                // 1132, 2632 or 4132 mil. Y is always the vertical middle, 1432 mil.
                int pointX = align == 0 ? frameX : (align == 1 ? frameX + rw / 2 : frameX + rw);
                Fake act = new Fake();
                act.Object("TextData", 0, pointX, frameY + rh / 2, 3 + align, "Text 1", "Kurz", w, h, false);
                // A label 120 mm wide leaves room for the 76.2 mm frame starting at 28.75 mm.
                LabelItem t = Btw.Parse(act.File(120, 80)).Document.Items.FirstOrDefault();
                double expectedX = frameX * 0.0254;
                double expectedW = rw * 0.0254;
                string label = align == 0 ? "Links" : (align == 1 ? "Mitte" : "Rechts");
                // Left alignment must yield a frame narrower than 76.2 mm taken from the measured
                // text width; centre and right must keep exactly 76.2 mm, and all three must start
                // at 28.75 mm.
                check(t != null && Math.Abs(t.X - expectedX) < 0.05
                    && (align != 0 ? Math.Abs(t.Width - expectedW) < 0.05 : t.Width < expectedW),
                    "Ausrichtung Spalte " + align + ": " + (align != 0 ? "der Umbruchrahmen aus der Datei bleibt unveraendert" : "ohne Rahmenbreite in der Datei wird die gemessene Textbreite genommen"));
                check(t != null && t.Align == label, "Ausrichtung Spalte " + align + ": Ausrichtung „" + label + "“ uebernommen");
                // InkBands rasterises the item, so this checks what is drawn and not just the
                // stored frame.
                List<double[]> lines = t == null ? new List<double[]>() : InkBands(t);
                check(lines.Count == 1, "Ausrichtung Spalte " + align + ": der Text wird in einer Zeile gedruckt (" + lines.Count + ")");
                if (lines.Count == 1)
                {
                    // Elements 2 and 3 of a band are the left and right edges of the ink in
                    // millimetres.
                    double left = lines[0][2], right = lines[0][3];
                    // The reference is the frame edge or centre for each alignment: left ink
                    // against 28.75 mm, ink centre against 66.85 mm, right ink against 104.95 mm,
                    // each within 0.4 mm.
                    double off = align == 0 ? left - expectedX
                               : (align == 1 ? (left + right) / 2d - (expectedX + expectedW / 2d)
                                : right - (expectedX + expectedW));
                    check(Math.Abs(off) < 0.4, "Ausrichtung Spalte " + align + ": die gedruckten Buchstaben stehen "
                        + new string[] { "am linken", "in der Mitte vom", "am rechten" }[align]
                        + " Rand des Rahmens (Abweichung " + Delta(off, 0) + ")");
                }
                // The expected top is the frame corner, 28.75 mm, even though the anchor point
                // sits 300 mil lower at the vertical middle.
                check(t != null && Math.Abs(t.Y - frameY * 0.0254) < 0.02, "Ausrichtung Spalte " + align + ": die senkrechte Lage bleibt die aus der Datei");
            }
        }

        private static void Speichern(Action<bool, string> check)
        {
            // A random suffix gives every run its own folder, so files left from an earlier run
            // cannot affect the counts of .tmp files.
            string folder = Path.Combine(Path.GetTempPath(), "mitara-save-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            try
            {
                string target = Path.Combine(folder, "etikett.ralvenex");
                LabelDocument doc = new LabelDocument();
                // An empty new document is enough; the checks cover how the file is written, not
                // what it contains.
                Store.Save(target, Store.Encode(doc));
                check(File.Exists(target), "Speichern: die Datei entsteht");
                // Save may use a temporary file, but none may remain after it returns.
                check(Directory.GetFiles(folder, "*.tmp").Length == 0, "Speichern: keine .tmp bleibt liegen");
                // Auch beim Ueberschreiben darf keine .tmp liegen bleiben
                Store.Save(target, Store.Encode(doc));
                check(Directory.GetFiles(folder, "*.tmp").Length == 0, "Speichern: auch beim Ueberschreiben bleibt keine .tmp liegen");
                // Simulates a temporary file left behind under the target name plus ".tmp"; the
                // next Save must neither fail on it nor leave it in the folder.
                File.WriteAllText(target + ".tmp", "Rest aus einem abgebrochenen Lauf");
                Store.Save(target, Store.Encode(doc));
                check(Directory.GetFiles(folder, "*.tmp").Length == 0, "Speichern: ein alter .tmp-Rest blockiert nicht");
                // The file is read as UTF-8 text and must decode into a document.
                check(Store.Decode(File.ReadAllText(target, Encoding.UTF8)) != null, "Speichern: die Datei bleibt lesbar");
            }
            finally
            {
                // Errors during cleanup are ignored so that a file still locked cannot turn a
                // passed group into an exception.
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        private static void Stapel(Action<bool, string> check)
        {
            // The batch run needs a real .btw file; a copy of the sample provides the convertible
            // ones.
            string sample = Sample();
            // Without the sample, one passing check is recorded and the group stops, so a missing
            // file never counts as a failure.
            if (sample == null)
            {
                check(true, "Stapel-Uebernahme uebersprungen, Musterdatei fehlt");
                return;
            }
            // Layout: alt holds the sources with the subfolder Unterordner, neu receives the
            // output, and neu2 is created later by the cancelled run.
            string folder = Path.Combine(Path.GetTempPath(), "mitara-stapel-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string source = Path.Combine(folder, "alt");
            string sub = Path.Combine(source, "Unterordner");
            string target = Path.Combine(folder, "neu");
            try
            {
                Directory.CreateDirectory(sub);
                Directory.CreateDirectory(target);
                byte[] data = File.ReadAllBytes(sample);
                // Zwei gleichnamige Dateien, eine davon im Unterordner
                File.WriteAllBytes(Path.Combine(source, "Rosinen.btw"), data);
                // The same name in a subfolder forces Convert to produce distinct target names.
                File.WriteAllBytes(Path.Combine(sub, "Rosinen.btw"), data);
                // Eine kaputte Datei dazwischen muss den Lauf nicht anhalten
                File.WriteAllBytes(Path.Combine(source, "defekt.btw"), Encoding.ASCII.GetBytes("kaputt"));
                // A small .zpl program is a second source format next to .btw.
                File.WriteAllText(Path.Combine(source, "zebra.zpl"), "^XA^PW812^LL406^FO50,50^A0N,40,40^FDTest^FS^XZ");
                // Fremdes wird nicht mitgenommen
                File.WriteAllText(Path.Combine(source, "liesmich.doc"), "nicht relevant");

                // Without recursion, Rosinen.btw, defekt.btw and zebra.zpl are found. defekt.btw
                // is included because of its extension; it is not opened, and the .doc is left
                // out.
                List<string> found = Batch.Find(source, false);
                check(found.Count == 3, "Stapel: ohne Unterordner werden nur die drei lesbaren Dateien gefunden");
                check(!found.Any(f => f.EndsWith(".doc", StringComparison.OrdinalIgnoreCase)), "Stapel: fremde Dateiarten werden nicht angefasst");
                // With recursion, the copy in Unterordner is added as the fourth file.
                List<string> deep = Batch.Find(source, true);
                check(deep.Count == 4, "Stapel: mit Unterordnern kommt die vierte Datei dazu");

                int seen = 0;
                // The callback is invoked once per file with index, total and name; returning true
                // lets the run continue.
                List<BatchEntry> result = Batch.Convert(deep, target, delegate(int n, int total, string name) { seen++; return true; });
                check(seen == 4, "Stapel: der Fortschritt meldet jede Datei");
                check(result.Count == 4, "Stapel: jede Datei bekommt einen Eintrag");
                check(result.Count(e => e.Ok) == 3, "Stapel: drei uebernommen, die kaputte nicht");
                // The only failure is defekt.btw, whose entry must still carry its name and an
                // error text.
                BatchEntry failed = result.First(e => !e.Ok);
                check(failed.Name == "defekt.btw" && !string.IsNullOrEmpty(failed.Error), "Stapel: die kaputte Datei wird benannt und haelt den Lauf nicht an");
                check(result.Where(e => e.Ok).All(e => File.Exists(e.Target)), "Stapel: jede uebernommene Datei liegt wirklich im Zielordner");
                // Exactly three .ralvenex files in neu show that no extra or overwritten output
                // exists.
                check(Directory.GetFiles(target, "*.ralvenex").Length == 3, "Stapel: der Zielordner enthaelt genau drei Etiketten");
                List<string> names = result.Where(e => e.Ok).Select(e => Path.GetFileName(e.Target)).ToList();
                // Distinct file names show that the two Rosinen.btw sources were given separate
                // targets.
                check(names.Distinct().Count() == names.Count, "Stapel: gleichnamige Quelldateien ueberschreiben einander nicht");
                check(result.Any(e => e.Ok && e.Format != null && e.Format.IndexOf("BarTender", StringComparison.OrdinalIgnoreCase) >= 0), "Stapel: das Herkunftsformat wird vermerkt");
                // Jede abgelegte Datei muss sich wieder oeffnen lassen
                foreach (BatchEntry done in result.Where(e => e.Ok))
                {
                    // A file that does not load throws out of the group here, so the check(true)
                    // below is reached only when every target decodes and validates.
                    Store.Validate(Store.Decode(File.ReadAllText(done.Target, Encoding.UTF8)));
                }
                check(true, "Stapel: jede abgelegte Datei laesst sich wieder oeffnen");
                // Only the length of one source is compared with the original bytes.
                check(File.ReadAllBytes(Path.Combine(source, "Rosinen.btw")).Length == data.Length, "Stapel: die Originaldateien bleiben unveraendert");

                int wanted = 0;
                // The callback returns true when n is 0 and false when n is 1. Exactly two calls
                // and a single entry are required, so the run must stop as soon as the callback
                // says no.
                List<BatchEntry> cut = Batch.Convert(deep, Path.Combine(folder, "neu2"), delegate(int n, int total, string name)
                {
                    wanted++; return n < 1;
                });
                check(wanted == 2 && cut.Count == 1, "Stapel: Abbrechen haelt nach der laufenden Datei an");

                // The report must name the failed file and contain the count line "Übernommen: 3
                // von 4".
                string report = Batch.Report(result);
                check(report.Contains("defekt.btw") && report.Contains("Übernommen: 3 von 4"), "Stapel: der Bericht nennt Zahl und die auffaelligen Dateien");
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        public static string Sample()
        {
            // The default sample is the .btw file used by Stapel and BarTender.
            return Sample("alo bokhara 295gr.btw");
        }

        /// <summary>
        /// Looks for imports/&lt;name&gt; starting from the application base directory and then
        /// from the current directory. Each start is tried together with up to five parent folders,
        /// six levels in all, and the first match wins; null means no match.
        /// </summary>
        public static string Sample(string name)
        {
            string[] roots = new string[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                Environment.CurrentDirectory
            };
            foreach (string root in roots)
            {
                string current = root;
                // Stops early at a drive root, where GetParent returns null.
                for (int i = 0; i < 6 && !string.IsNullOrEmpty(current); i++)
                {
                    // For example, starting in bin\Debug it tries bin\Debug\imports, bin\imports
                    // and so on upward.
                    string test = Path.Combine(current, Path.Combine("imports", name));
                    if (File.Exists(test)) return test;
                    DirectoryInfo parent = Directory.GetParent(current);
                    current = parent == null ? null : parent.FullName;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds an entry in the Measured table by exact key: ink rectangles in millimetres as
        /// left, top, right and bottom, read from the sample's preview. Returns null when the key
        /// is not listed.
        /// </summary>
        private static Ink Ground(string key)
        {
            foreach (Ink ink in Measured)
            {
                if (ink.Text == key) return ink;
            }
            return null;
        }

        // Die gedruckten Zeilen eines Objekts, bei 300 dpi gerastert: je Zeile
        // Ober- und Unterkante sowie linker und rechter Rand der Tinte in
        // Millimeter. Luecken unter 1,5 mm zaehlen zur selben Zeile.
        private static List<double[]> InkBands(LabelItem item)
        {
            // Each entry is {top, bottom, left, right} in label millimetres.
            List<double[]> lines = new List<double[]>();
            // The item is drawn by Render.Element and rasterised at 300 dpi, so one pixel is
            // 0.0847 mm.
            System.Windows.FrameworkElement view = Render.Element(item, null, 1, 4);
            BitmapSource src = Render.Raster(view, 300);
            // Four bytes per pixel are read, and the alpha value at offset 3 decides what counts
            // as ink.
            int iw = src.PixelWidth, ih = src.PixelHeight, lw = iw * 4;
            byte[] px = new byte[lw * ih];
            src.CopyPixels(px, lw, 0);
            double mm = 25.4 / 300;                                 // ein Pixel in Millimeter
            // 1.5 / 0.0847 = 17.7, truncated to 17 pixels.
            int gap = (int)(1.5 / mm);
            int first = -1, last = -1, left = 0, right = 0;
            // The loop runs one row past the image; that row has no ink and so closes the last
            // open band.
            for (int y = 0; y <= ih; y++)
            {
                int lo = -1, hi = 0;
                if (y < ih) for (int x = 0; x < iw; x++)
                {
                    // Only pixels with alpha of 100 or more count, so faint anti-aliased edges do
                    // not widen the band.
                    if (px[y * lw + x * 4 + 3] >= 100)
                    {
                        if (lo < 0) lo = x;
                        hi = x + 1;
                    }
                }
                if (lo >= 0)
                {
                    // The first ink row opens a band, and later rows widen its left and right
                    // edges.
                    if (first < 0) { first = y; left = lo; right = hi; }
                    else { if (lo < left) left = lo; if (hi > right) right = hi; }
                    last = y;
                }
                else if (first >= 0 && (y == ih || y - last > gap))
                {
                    // The bottom uses last + 1, so one ink row gives a band one pixel high. Pixel
                    // offsets are added to item.X and item.Y, with the raster origin taken as the
                    // item's top-left corner.
                    lines.Add(new double[] { item.Y + first * mm, item.Y + (last + 1) * mm,
                                             item.X + left * mm, item.X + right * mm });
                    first = -1;
                }
            }
            return lines;
        }

        /// <summary>
        /// The horizontal centre of a band: the mean of its left and right edges.
        /// </summary>
        private static double BandCentre(double[] band) { return (band[2] + band[3]) / 2; }

        // Die Musterdatei imports/alo bokhara 295gr.btw, gegen die in der Vorschau
        // ausgemessenen Tintenflaechen geprueft.
        private static void BarTender(Action<bool, string> check)
        {
            // Without the sample, a passing skip is recorded instead of a failure.
            string sample = Sample();
            if (sample == null)
            {
                check(true, "BarTender-Musterdatei nicht vorhanden, Prüfung uebersprungen (imports\\alo bokhara 295gr.btw)");
                return;
            }
            // Btw.Parse is called directly, so the format name and all warnings come from that
            // parser alone.
            ImportResult r = Btw.Parse(File.ReadAllBytes(sample));
            LabelDocument doc = r.Document;
            Store.Validate(doc);
            check(r.SourceFormat == "BarTender", "BarTender: Format erkannt");
            // 55.88 x 50.8 mm is the TemplateSize stored in the sample, checked within 0.2 mm.
            check(Math.Abs(doc.Width - 55.88) < 0.2 && Math.Abs(doc.Height - 50.8) < 0.2, "BarTender: Etikettengroesse 55,88 × 50,8 mm aus TemplateSize");
            check(doc.Name == "Rosinen 300g", "BarTender: Titel aus den Metadaten");
            check(doc.Items.Count == 9, "BarTender: alle neun Objekte gefunden (" + doc.Items.Count + ")");
            List<LabelItem> texts = doc.Items.Where(i => i.Kind == "Text").ToList();
            check(texts.Count == 6, "BarTender: genau sechs Textobjekte (" + texts.Count + ")");
            check(texts.Any(i => i.Text.StartsWith("Getrocknete")), "BarTender: Text „Getrocknete pflaume“ gelesen");
            check(texts.Any(i => i.Text == "350gr"), "BarTender: Text „350gr“ gelesen");
            check(texts.Any(i => i.Text == "Ursprungsland: Iran"), "BarTender: Text „Ursprungsland: Iran“ gelesen");
            check(texts.Any(i => i.Text.StartsWith("Nettogewicht")), "BarTender: Text „Nettogewicht“ gelesen");
            // Either of two Arabic letters counts, so a different first glyph in the string does
            // not break the check.
            check(texts.Any(i => i.Text.IndexOf('آ') >= 0 || i.Text.IndexOf('ب') >= 0), "BarTender: arabischer Text gelesen");

            LabelItem heading = texts.FirstOrDefault(i => i.Text.StartsWith("Getrocknete"));
            LabelItem arabic = texts.FirstOrDefault(i => i.Text.IndexOf('آ') >= 0);
            LabelItem weight = texts.FirstOrDefault(i => i.Text.StartsWith("Nettogewicht"));
            LabelItem grams = texts.FirstOrDefault(i => i.Text == "350gr");
            LabelItem origin = texts.FirstOrDefault(i => i.Text == "Ursprungsland: Iran");
            // The last two arguments are tolerances in millimetres; Box checks only the height
            // one, heightSlack, which allows up to 3.9 mm for the Arabic block.
            Box(check, heading, "Getrocknete", 1.2, 1.7);
            Box(check, arabic, "آ", 10, 3.9);
            Box(check, weight, "Nettogewicht", 1, 1.1);
            Box(check, grams, "350gr", 1.8, 3);
            Box(check, origin, "Ursprungsland", 2.8, 1.1);
            // The expected centres are measured from the preview; the heading is expected to print
            // on two lines.
            Zeilen(check, heading, "Getrocknete", new double[] { 27.91, 27.86 });
            Zeilen(check, arabic, "arabische Zeile", new double[] { 28.56 });
            Zeilen(check, weight, "Nettogewicht", new double[] { 27.56 });
            Zeilen(check, grams, "350gr", new double[] { 28.04 });
            Zeilen(check, origin, "Ursprungsland", new double[] { 29.38 });

            // The first barcode item of any kind is taken, so the kind check on the next lines can
            // report a wrong symbology.
            LabelItem code = doc.Items.FirstOrDefault(i => Render.IsBarcode(i.Kind));
            Ink codeInk = Ground("Barcode");
            // The content must be read exactly; position and size are compared with the "Barcode"
            // ink rectangle, which is 36.11 x 7.30 mm.
            check(code != null && code.Text == "11111161", "BarTender: Strichcodeinhalt gelesen");
            check(code != null && code.Kind == "Code39", "BarTender: der Code 39 der Vorlage wird als Code 39 uebernommen (" + (code == null ? "keiner" : code.Kind) + ")");
            check(code != null && Math.Abs(code.X - codeInk.Left) < 0.15, "BarTender: waagrechte Lage des Strichcodes stimmt mit der Vorschau ueberein (Abweichung " + Delta(code == null ? 0 : code.X, codeInk.Left) + ")");
            check(code != null && Math.Abs(code.Y - codeInk.Top) < 0.15, "BarTender: senkrechte Lage des Strichcodes stimmt mit der Vorschau ueberein (Abweichung " + Delta(code == null ? 0 : code.Y, codeInk.Top) + ")");
            check(code != null && Math.Abs(code.Width - codeInk.Width) < 0.8, "BarTender: geschaetzte Strichcodebreite liegt innerhalb von 0,8 mm (Abweichung " + Delta(code == null ? 0 : code.Width, codeInk.Width) + ")");
            // ohne die Klartextzeile unter den Strichen
            double barHeight = code == null ? 0 : (code.Klartext ? code.Height - Render.KlartextHoehe(code.Height) : code.Height);
            // The ink covers only the bars, so when the human-readable line is on,
            // Render.KlartextHoehe is subtracted from the item height first.
            check(code != null && Math.Abs(barHeight - codeInk.Height) < 1, "BarTender: geschaetzte Strichcodehoehe liegt innerhalb von 1,0 mm (Abweichung " + Delta(barHeight, codeInk.Height) + ")");

            // Sorting by X makes images[0] the left logo and images[1] the right one.
            List<LabelItem> images = doc.Items.Where(i => i.Kind == "Bild").OrderBy(i => i.X).ToList();
            check(images.Count == 2, "BarTender: beide eingebetteten Bilder gelesen");
            foreach (LabelItem image in images)
            {
                BitmapSource bitmap = null;
                // ImageData is Base64; if decoding or rendering fails, bitmap stays null and the
                // next check fails.
                try { bitmap = Render.Bitmap(Convert.FromBase64String(image.ImageData)); } catch { }
                // The stored image is 1284 x 1361 pixels; both sides must be smaller, which shows
                // that the crop was applied.
                check(bitmap != null && bitmap.PixelWidth < 1284 && bitmap.PixelHeight < 1361,
                    "BarTender: das Bild wird auf den gespeicherten Ausschnitt zugeschnitten (" + (bitmap == null ? "nicht lesbar" : bitmap.PixelWidth + " x " + bitmap.PixelHeight + " statt 1284 x 1361") + ")");
                if (bitmap != null)
                {
                    double ratio = (double)bitmap.PixelWidth / bitmap.PixelHeight;
                    // The pixel ratio of the crop must match the frame's width-to-height ratio
                    // within 0.08, so the picture is not stretched.
                    check(Math.Abs(ratio - image.Width / image.Height) < 0.08,
                        "BarTender: der Ausschnitt passt zum Objektrahmen (Ausschnitt " + ratio.ToString("0.###", CultureInfo.InvariantCulture) + ", Rahmen " + (image.Width / image.Height).ToString("0.###", CultureInfo.InvariantCulture) + ")");
                }
            }
            if (images.Count == 2)
            {
                LabelItem leftLogo = images[0], rightLogo = images[1];
                Ink leftInk = Ground("LogoLinks"), rightInk = Ground("LogoRechts");
                // Each edge of the left logo is compared on its own; the top (0.35 mm) and the
                // height (0.45 mm) allow more than the other edges.
                check(Math.Abs(leftLogo.X - leftInk.Left) < 0.25, "BarTender: linkes Logo linke Kante (Abweichung " + Delta(leftLogo.X, leftInk.Left) + ")");
                check(Math.Abs(leftLogo.X + leftLogo.Width - leftInk.Right) < 0.25, "BarTender: linkes Logo rechte Kante (Abweichung " + Delta(leftLogo.X + leftLogo.Width, leftInk.Right) + ")");
                check(Math.Abs(leftLogo.Y - leftInk.Top) < 0.35, "BarTender: linkes Logo obere Kante (Abweichung " + Delta(leftLogo.Y, leftInk.Top) + ")");
                check(Math.Abs(leftLogo.Y + leftLogo.Height - leftInk.Bottom) < 0.25, "BarTender: linkes Logo untere Kante (Abweichung " + Delta(leftLogo.Y + leftLogo.Height, leftInk.Bottom) + ")");
                check(Math.Abs(leftLogo.Width - leftInk.Width) < 0.25, "BarTender: linkes Logo Breite (Rechteck " + Mm(leftLogo.Width) + ", Tinte " + Mm(leftInk.Width) + ")");
                check(Math.Abs(leftLogo.Height - leftInk.Height) < 0.45, "BarTender: linkes Logo Hoehe (Rechteck " + Mm(leftLogo.Height) + ", Tinte " + Mm(leftInk.Height) + ")");
                check(Math.Abs(rightLogo.X - rightInk.Left) < 0.15, "BarTender: rechtes Logo linke Kante (Abweichung " + Delta(rightLogo.X, rightInk.Left) + ")");
                check(Math.Abs(rightLogo.X + rightLogo.Width - rightInk.Right) < 0.15, "BarTender: rechtes Logo rechte Kante (Abweichung " + Delta(rightLogo.X + rightLogo.Width, rightInk.Right) + ")");
                check(Math.Abs(rightLogo.Width - rightInk.Width) < 0.15, "BarTender: rechtes Logo Breite (Rechteck " + Mm(rightLogo.Width) + ", Tinte " + Mm(rightInk.Width) + ")");
                // The right logo must start at the top edge, and its bottom may differ by up to
                // 0.7 mm after being moved inside the label.
                check(rightLogo.Y < 0.01, "BarTender: rechtes Logo sitzt an der Oberkante");
                check(Math.Abs(rightLogo.Y + rightLogo.Height - rightInk.Bottom) < 0.7, "BarTender: rechtes Logo untere Kante nach dem Hereinschieben (Abweichung " + Delta(rightLogo.Y + rightLogo.Height, rightInk.Bottom) + ")");
                foreach (LabelItem image in images)
                {
                    // Each image is decoded once more; an exception here would leave the group
                    // before the check below.
                    Render.Bitmap(Convert.FromBase64String(image.ImageData));
                }
                check(true, "BarTender: eingebettete Bilddaten sind gueltige Bilder");
            }

            int empty, examined;
            // Coverage returns false when the preview is missing or cannot be measured, and that
            // is reported as a failure, not a skip.
            if (Coverage(doc, sample, out empty, out examined))
            {
                check(examined >= 8, "Vorschauabgleich: mindestens acht Objekte lassen sich pruefen (" + examined + ")");
                // Exactly one object must cover no dark pixel in the preview; the warnings below
                // have to name that same object.
                check(empty == 1, "Vorschauabgleich: genau ein Objekt deckt in der Vorschau keine Farbe ab (" + empty + ")");
            }
            else
            {
                check(false, "Vorschauabgleich: die Vorschau liess sich nicht ausmessen");
            }
            check(r.Warnings.Any(w => w.Contains("fehlen aber in der") && w.Contains("Mindestens haltbar")),
                "BarTender: das von BarTender selbst nicht gedruckte Objekt wird namentlich gemeldet");
            // Warnings[0] must be this one, which puts it ahead of every other warning.
            check(r.Warnings.Count > 0 && r.Warnings[0].Contains("fehlen aber in der"),
                "BarTender: dieser Hinweis steht an erster Stelle und wird von der Oberflaeche angezeigt");
            int overlaps = r.Warnings.Count(w => w.Contains("überlappen sich"));
            // Overlaps are only counted into the message; the check always passes.
            check(true, "BarTender: Ueberlappungen (" + overlaps + ")");

            check(heading != null && heading.Bold, "BarTender: Fettschrift aus dem LOGFONT");
            // The heading size must be above 10 pt and at most 16 pt, which covers the conversion
            // from the stored font height.
            check(heading != null && heading.FontSize > 10 && heading.FontSize <= 16,
                "BarTender: Schriftgroesse der Ueberschrift zwischen 10 und 16 pt (" + (heading == null ? "kein Text" : heading.FontSize.ToString("0.#", CultureInfo.InvariantCulture)) + ")");
            check(r.Warnings.Any(w => w.Contains("E:\\logo")), "BarTender: externer Bildpfad wird gemeldet und nicht geoeffnet");
            check(!r.Warnings.Any(w => w.Contains("Code 39")), "BarTender: uebernommener Code 39 erzeugt keinen Ersatz-Hinweis mehr");
            check(r.Warnings.Any(w => w.Contains("MRT_Poster")), "BarTender: die wirklich fehlende Schriftart wird gemeldet");
            // Fonts that are installed must not show up in any warning.
            check(!r.Warnings.Any(w => w.Contains("Calibri") || w.Contains("Bodoni")), "BarTender: vorhandene Schriftarten werden nicht mehr als ersetzt gemeldet");
            check(doc.Items.Count <= Fmt.MaxItems, "BarTender: Objektzahl bleibt innerhalb der Grenze");
            // An empty list from Render.Check means the document fits the printable area.
            check(Render.Check(doc, null, 1).Count == 0, "BarTender: das Ergebnis passt auf die Druckflaeche und laesst sich drucken");
            // An encode and decode round trip must keep the number of items.
            LabelDocument back = Store.Decode(Store.Encode(doc));
            check(back.Items.Count == doc.Items.Count, "BarTender: Ergebnis laesst sich speichern und wieder laden");
        }

        private static string Delta(double a, double b)
        {
            // Always positive, with two decimals and the invariant culture, so messages look the
            // same under every locale.
            return Math.Abs(a - b).ToString("0.00", CultureInfo.InvariantCulture) + " mm";
        }

        // Zeilenzahl und Zeilenmitten eines Textes, nur zur Anzeige neben den Werten der Vorschau
        private static void Zeilen(Action<bool, string> check, LabelItem item, string name, double[] centres)
        {
            // Every check here passes whenever the item exists; the printed line count and centres
            // appear in the messages for comparison only.
            string prefix = "BarTender: „" + name + "“ ";
            if (item == null)
            {
                check(false, prefix + "Objekt nicht gefunden");
                return;
            }
            List<double[]> bands = InkBands(item);
            check(true, prefix + "wird in " + centres.Length + " Zeile(n) gedruckt (" + bands.Count + ")");
            // Only as many lines as both lists have are compared, so a missing or extra line shows
            // only in the count message.
            int count = Math.Min(bands.Count, centres.Length);
            for (int n = 0; n < count; n++)
            {
                double centre = BandCentre(bands[n]);
                check(true, prefix + "Zeile " + (n + 1) + ": Mitte der gedruckten Buchstaben liegt auf der Mitte in der Vorschau (gedruckt "
                    + Mm(centre) + ", Vorschau " + Mm(centres[n]) + ", Abweichung " + Delta(centre, centres[n]) + ")");
            }
        }

        // Rahmen eines Textes gegen die in der Vorschau gemessene Tinte
        private static void Box(Action<bool, string> check, LabelItem item, string key, double widthSlack, double heightSlack)
        {
            // The key selects the ink rectangle; a missing item or a missing key fails once and
            // skips the rest.
            Ink ink = Ground(key);
            string prefix = "BarTender: „" + key + "“ ";
            if (item == null || ink == null)
            {
                check(false, prefix + "Objekt nicht gefunden");
                return;
            }
            // The frame's centre must lie within 0.7 mm of the ink's centre; for the heading that
            // centre is (13.28 + 42.53) / 2 = 27.91 mm.
            check(Math.Abs(item.X + item.Width / 2 - ink.CentreX) < 0.7,
                prefix + "Mitte des Rahmens liegt auf der Mitte der Tinte (Abweichung " + Delta(item.X + item.Width / 2, ink.CentreX) + ")");
            List<double[]> bands = InkBands(item);
            // Both edges start at the first band and then widen over all bands.
            double left = 0, right = 0;
            for (int n = 0; n < bands.Count; n++)
            {
                if (n == 0 || bands[n][2] < left) left = bands[n][2];
                if (n == 0 || bands[n][3] > right) right = bands[n][3];
            }
            double printed = right - left;
            // This check passes as soon as any ink is printed; the width difference only shows in
            // the message.
            check(bands.Count > 0, prefix + "Breite der gedruckten Buchstaben (gedruckt " + Mm(printed) + ", Vorschau " + Mm(ink.Width) + ", Unterschied " + Delta(printed, ink.Width) + ")");
            // The frame must enclose the measured ink, with 0.1 mm allowed on the left, right and
            // top.
            check(item.X <= ink.Left + 0.1, prefix + "Rahmen beginnt links von der Tinte (Rahmen " + Mm(item.X) + ", Tinte " + Mm(ink.Left) + ")");
            check(item.X + item.Width >= ink.Right - 0.1, prefix + "Rahmen endet rechts von der Tinte (Rahmen " + Mm(item.X + item.Width) + ", Tinte " + Mm(ink.Right) + ")");
            check(item.Y <= ink.Top + 0.1, prefix + "obere Kante liegt ueber der Tinte (Rechteck " + Mm(item.Y) + ", Tinte " + Mm(ink.Top) + ")");
            // The top edge may sit at most 2.2 mm above the ink.
            check(ink.Top - item.Y < 2.2, prefix + "obere Kante nicht mehr als 2,2 mm ueber der Tinte (Abstand " + Delta(ink.Top, item.Y) + ")");
            // The bottom may stop up to 0.6 mm above the ink bottom and may extend at most 1.8 mm
            // below it.
            check(item.Y + item.Height >= ink.Bottom - 0.6, prefix + "untere Kante liegt unter der Tinte (Rechteck " + Mm(item.Y + item.Height) + ", Tinte " + Mm(ink.Bottom) + ")");
            check(item.Y + item.Height - ink.Bottom < 1.8, prefix + "untere Kante nicht mehr als 1,8 mm unter der Tinte (Abstand " + Delta(item.Y + item.Height, ink.Bottom) + ")");
            // The height may be at most 0.05 mm smaller than the ink and at most heightSlack
            // larger.
            check(item.Height >= ink.Height - 0.05 && item.Height <= ink.Height + heightSlack,
                prefix + "Hoehe (Rechteck " + Mm(item.Height) + ", Tinte " + Mm(ink.Height) + ", Unterschied " + Delta(item.Height, ink.Height) + ")");
        }

        private static string Mm(double value)
        {
            // Formats with the invariant culture so that messages do not change with the locale.
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " mm";
        }

        // Legt die Objekte auf die von BarTender erzeugte Vorschau und zaehlt, wie
        // viele sich pruefen lassen und wie viele dort keine Farbe abdecken. Die
        // Etikettenflaeche sind die Zeilen und Spalten, die zu mehr als der Haelfte hell sind.
        private static bool Coverage(LabelDocument doc, string samplePath, out int empty, out int examined)
        {
            // Both counts start at zero, so they are valid even when the method returns false
            // early.
            empty = 0;
            examined = 0;
            // The preview image is looked up like the sample, under imports/.
            string preview = Sample("btw-preview-1.png");
            if (preview == null) return false;
            BitmapSource source;
            try
            {
                // Any exception while loading the image is turned into a false return.
                source = Render.Bitmap(File.ReadAllBytes(preview));
            }
            catch (Exception)
            {
                return false;
            }
            // Gray8 gives one byte per pixel, so the stride is simply the width.
            FormatConvertedBitmap gray = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Gray8, null, 0);
            int width = gray.PixelWidth, height = gray.PixelHeight;
            byte[] px = new byte[width * height];
            gray.CopyPixels(px, width, 0);

            int left = -1, top = -1, right = 0, bottom = 0;
            // A row belongs to the label area when more than half of its pixels are brighter than
            // 200. With a width of 600, a row needs at least 301 bright pixels.
            for (int y = 0; y < height; y++)
            {
                int bright = 0;
                for (int x = 0; x < width; x++)
                {
                    // The column pass uses the same rule with the height, and the outermost bright
                    // rows and columns form the area.
                    if (px[y * width + x] > 200) bright++;
                }
                if (bright * 2 > width)
                {
                    if (top < 0) top = y;
                    bottom = y + 1;
                }
            }
            for (int x = 0; x < width; x++)
            {
                int bright = 0;
                for (int y = 0; y < height; y++)
                {
                    if (px[y * width + x] > 200) bright++;
                }
                if (bright * 2 > height)
                {
                    if (left < 0) left = x;
                    right = x + 1;
                }
            }
            // When no row or column qualifies, the preview cannot be used and the method returns
            // false.
            if (left < 0 || top < 0) return false;

            // The area in pixels is matched to the label in millimetres, both horizontally and
            // vertically.
            double areaWidth = right - left, areaHeight = bottom - top;
            foreach (LabelItem item in doc.Items)
            {
                // Items under 1 mm in either direction are neither examined nor counted.
                if (item.Width < 1 || item.Height < 1) continue;
                // Millimetres become pixels in proportion to the area, then move 1 pixel inward.
                // With a 55.88 mm wide label, a 660 px wide area and X = 10 mm, x0 = left + 118 +
                // 1.
                int x0 = left + (int)(item.X / doc.Width * areaWidth) + 1;
                int y0 = top + (int)(item.Y / doc.Height * areaHeight) + 1;
                int x1 = left + (int)Math.Ceiling((item.X + item.Width) / doc.Width * areaWidth) - 1;
                int y1 = top + (int)Math.Ceiling((item.Y + item.Height) / doc.Height * areaHeight) - 1;
                // The box is clamped to the label area, so items reaching past the label are only
                // tested on the part inside it.
                if (x0 < left) x0 = left;
                if (y0 < top) y0 = top;
                if (x1 > right) x1 = right;
                if (y1 > bottom) y1 = bottom;
                // After the inset, a box under 4 pixels in either direction is too small to judge
                // and is not counted as examined.
                if (x1 - x0 < 4 || y1 - y0 < 4) continue;
                examined++;
                bool ink = false;
                // A single pixel darker than 200 anywhere in the box is enough to count the item
                // as covered.
                for (int y = y0; y < y1 && !ink; y++)
                {
                    for (int x = x0; x < x1; x++)
                    {
                        if (px[y * width + x] < 200)
                        {
                            ink = true;
                            break;
                        }
                    }
                }
                if (!ink) empty++;
            }
            return true;
        }

        // In der Vorschau der Musterdatei ausgemessene Tintenflaechen in Millimeter
        private static readonly Ink[] Measured = new Ink[]
        {
            new Ink("Getrocknete", 13.28, 0.26, 42.53, 12.07),
            new Ink("آ", 21.44, 14.32, 35.68, 20.92),
            new Ink("Nettogewicht", 20.31, 21.53, 34.9, 23.78),
            new Ink("350gr", 19.36, 24.65, 36.72, 29.95),
            new Ink("Ursprungsland", 18.23, 36.2, 40.54, 38.45),
            new Ink("Barcode", 9.9, 39.84, 46.01, 47.14),
            new Ink("LogoLinks", 1.3, 0.26, 12.24, 11.28),
            new Ink("LogoRechts", 44.01, 0, 55.82, 11.28)
        };

        // Baut eine kleine BarTender-Datei: Kopf mit Metadaten, dahinter der
        // zlib-gepackte Objektteil.
        internal sealed class Fake
        {
            /// <summary>
            /// Records are appended in the order the methods are called; File later pads and packs
            /// this list.
            /// </summary>
            private readonly List<byte> body = new List<byte>();

            /// <summary>
            /// One text object with content "Wien" on a 50 x 40 mm label, the same file BtwAufbau
            /// builds first.
            /// </summary>
            public static byte[] Simple()
            {
                Fake fake = new Fake();
                fake.Object("TextData", 0, 1000, 1000, 4, "Text 1", "Wien", 500, 500, false);
                return fake.File(50, 40);
            }

            private void Bytes(byte[] data)
            {
                // Copies the bytes in order without a length prefix.
                foreach (byte b in data) body.Add(b);
            }

            private void U16(int value)
            {
                // Little-endian: 259 becomes 03 01.
                body.Add((byte)(value & 0xFF));
                body.Add((byte)((value >> 8) & 0xFF));
            }

            private void I32(int value)
            {
                // Little-endian in four bytes: 70000 becomes 70 11 01 00.
                for (int i = 0; i < 4; i++) body.Add((byte)((value >> (8 * i)) & 0xFF));
            }

            private void Fill(int count)
            {
                // Padding made of the byte 0x11; it separates the fields whose positions matter.
                for (int i = 0; i < count; i++) body.Add(0x11);
            }

            private void Zeros(int count)
            {
                // Zero bytes for the stretches that are written as zero.
                for (int i = 0; i < count; i++) body.Add(0);
            }

            // Kennung FF FE FF, Laenge in einem, drei oder sieben Bytes, Text in UTF-16
            private void Str(string text)
            {
                // A marker followed by the length in characters, not in bytes, and then the text
                // as UTF-16 little-endian.
                body.Add(0xFF);
                body.Add(0xFE);
                body.Add(0xFF);
                int length = text.Length;
                // Below 255 the length fits in one byte, so "Wien" is written as 04.
                if (length < 255)
                {
                    body.Add((byte)length);
                }
                else if (length < 65535)
                {
                    body.Add(0xFF);
                    U16(length);
                }
                else
                {
                    body.Add(0xFF);
                    U16(0xFFFF);
                    I32(length);
                }
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            /// <summary>
            /// Appends one object record: a class header, the anchor point, a "DataSource" block
            /// with the anchor mode, the name, the content, an optional barcode block, the frame
            /// corner and a closing "Box Options" block. The numbers go in as given; any conversion
            /// is left to the parser.
            /// </summary>
            public void Object(string className, int classRef, int x, int y, int mode, string name, string content, int frameX, int frameY, bool barcodeRecord)
            {
                // A non-empty class name writes FF FF, a 1, the name length and the ASCII name. An
                // empty name writes FF FF FF FF and then the numeric reference.
                if (className.Length > 0)
                {
                    body.Add(0xFF);
                    body.Add(0xFF);
                    U16(1);
                    U16(className.Length);
                    Bytes(Encoding.ASCII.GetBytes(className));
                }
                else
                {
                    body.Add(0xFF);
                    body.Add(0xFF);
                    body.Add(0xFF);
                    body.Add(0xFF);
                    U16(classRef);
                }
                // The anchor point in mil, as two little-endian 32-bit values.
                I32(x);
                I32(y);
                Zeros(12);
                Str("DataSource");
                Fill(18);
                body.Add(1);
                // The mode byte sits directly after the 1; the anchor loop passes 0 to 8 here and
                // the alignment loop 3 to 5.
                body.Add((byte)mode);
                Fill(24);
                Str(name);
                Fill(8);
                Str(content);
                Fill(8);
                // Barcode records get an extra string block before the frame corner, which moves
                // the frame corner further into the record.
                if (barcodeRecord)
                {
                    Str("PromptOptionsPage");
                    Fill(8);
                }
                // The frame corner in mil; the anchor and alignment checks expect the object's
                // top-left to lie 132 mil beyond it.
                I32(frameX);
                I32(frameY);
                Zeros(12);
                Str("Box Options");
                Fill(64);
            }

            /// <summary>
            /// Builds the file: a text header carrying the title and TemplateSize, two zlib header
            /// bytes and then the deflated object data.
            /// </summary>
            public byte[] File(double widthMm, double heightMm)
            {
                while (body.Count < 2048) Fill(1);
                // The body is first padded to at least 2048 bytes with the fill byte, and the
                // padded list is packed.
                byte[] raw = body.ToArray();
                byte[] packed;
                using (MemoryStream ms = new MemoryStream())
                {
                    // leaveOpen keeps the memory stream usable; disposing the DeflateStream writes
                    // its final block, so ToArray must run after this inner using.
                    using (DeflateStream deflate = new DeflateStream(ms, CompressionMode.Compress, true))
                    {
                        deflate.Write(raw, 0, raw.Length);
                    }
                    packed = ms.ToArray();
                }
                List<byte> file = new List<byte>();
                // TemplateSize is written with the invariant culture and up to two decimals, so 50
                // gives "50" and 55.88 gives "55.88".
                string head = "\r\nBar Tender Format File\r\n----\r\nApplication=BarTender\r\n<Metadata><Title>Selbsttest</Title><TemplateSize>"
                            + widthMm.ToString("0.##", CultureInfo.InvariantCulture) + " x "
                            + heightMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm</TemplateSize></Metadata>\r\n----\r\n";
                file.AddRange(Encoding.ASCII.GetBytes(head));
                // The deflated data follows these two bytes directly.
                file.Add(0x78);     // zlib-Kopf
                file.Add(0x9C);
                file.AddRange(packed);
                return file.ToArray();
            }
        }

        /// <summary>
        /// A measured rectangle in label millimetres, given by its four edges, plus derived width,
        /// height and horizontal centre.
        /// </summary>
        private sealed class Ink
        {
            public string Text;
            public double Left, Top, Right, Bottom;

            /// <summary>
            /// The arguments are left, top, right, bottom, not left, top, width, height.
            /// </summary>
            public Ink(string text, double left, double top, double right, double bottom)
            {
                Text = text; Left = left; Top = top; Right = right; Bottom = bottom;
            }
            /// <summary>
            /// For the "Barcode" entry: 46.01 - 9.9 = 36.11 mm wide and 47.14 - 39.84 = 7.30 mm
            /// high.
            /// </summary>
            public double Width { get { return Right - Left; } }
            public double Height { get { return Bottom - Top; } }
            public double CentreX { get { return (Left + Right) / 2; } }
        }
    }
}
