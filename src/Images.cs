/*
 * Turns raw picture bytes into a one-item label document. It checks the format and size, then
 * decodes the picture to get its pixel size and DPI, and works out the label size in millimetres
 * from them. Failures throw with a user-facing message, while a size fallback only adds a warning.
 */
using System;

namespace RalveNex
{
    public static class Images
    {
        // Erzeugt ein Bildetikett aus einer PNG-, JPEG-, BMP- oder GIF-Datei.
        public static ImportResult Parse(byte[] data, string name)
        {
            if (Fmt.ImageKind(data, 0) == null)
                throw new Exception("Diese Datei ist kein Bild im Format PNG, JPEG, BMP oder GIF.");
            if (data.Length > Fmt.MaxImage)
                throw new Exception("Das Bild ist groesser als 20 MB und wird nicht eingefuegt.");

            // Aufloesung feststellen (nur DPI-Angaben zwischen 50 und 2400 werden verwendet)
            System.Windows.Media.Imaging.BitmapSource bmp;
            try { bmp = Render.Bitmap(data); }
            catch (Exception) { throw new Exception("Das Bild konnte nicht gelesen werden. Moeglicherweise ist die Datei beschaedigt."); }
            int pw = bmp.PixelWidth, ph = bmp.PixelHeight;
            if (pw < 1 || ph < 1)
                throw new Exception("Das Bild hat keine gueltige Groesse.");

            ImportResult result = new ImportResult { SourceFormat = "Bild" };
            LabelDocument doc = new LabelDocument { Name = string.IsNullOrEmpty(name) ? "Bildetikett" : name };
            result.Document = doc;

            double dpix = bmp.DpiX, dpiy = bmp.DpiY;
            double wmm = 0, hmm = 0;
            // Only a DPI of 50 to 2400 on both axes counts; for example, 1200×800 px at 300 DPI
            // gives 101.6 × 67.7 mm.
            if (dpix >= 50 && dpix <= 2400 && dpiy >= 50 && dpiy <= 2400)
            {
                wmm = pw / dpix * 25.4;
                hmm = ph / dpiy * 25.4;
            }
            // This also catches sizes from a valid DPI that fall outside the limits, such as 10 px
            // at 300 DPI, which gives 0.85 mm.
            if (wmm < 5 || hmm < 5 || wmm > Fmt.MaxWidth || hmm > Fmt.MaxHeight)
            {
                // Laengere Seite auf 100 mm setzen, Seitenverhaeltnis beibehalten
                double ar = (double)pw / ph;
                // With no usable DPI, a 1000×2000 px picture has ar 0.5, giving 50 × 100 mm.
                if (ar >= 1) { wmm = 100; hmm = 100 / ar; }
                else { hmm = 100; wmm = 100 * ar; }
                Fmt.Warn(result.Warnings, Language.L("Das Bild enthält keine brauchbare Auflösung. Das Etikett wurde auf {0} × {1} mm gesetzt. Bitte die Größe an die eingelegte Rolle anpassen.",
                    Math.Round(wmm, 1).ToString("0.#"), Math.Round(hmm, 1).ToString("0.#")));
            }
            // Clamping still matters after the fallback: an aspect ratio of 40 gives a 2.5 mm
            // height, which is raised to 5 mm and stretches the picture.
            doc.Width = Math.Round(Fmt.Clamp(wmm, 5, Fmt.MaxWidth), 2);
            doc.Height = Math.Round(Fmt.Clamp(hmm, 5, Fmt.MaxHeight), 2);

            LabelItem item = new LabelItem();
            item.Kind = "Bild";
            item.Text = "";
            // The original file bytes are stored, not the decoded bitmap.
            item.ImageData = Convert.ToBase64String(data);
            item.X = 0;
            item.Y = 0;
            item.Width = doc.Width;
            item.Height = doc.Height;
            Fmt.Place(item, doc);
            doc.Items.Add(item);
            return result;
        }
    }
}
