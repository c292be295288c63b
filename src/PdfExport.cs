/*
 * Writes a PDF 1.4 file by hand: the catalog as object 1, the page tree as object 2, then three
 * objects per page (page dictionary, content stream and raw image). The stream position at the
 * start of each object goes into offsets, which becomes the cross-reference table at the end.
 * Every page gets the same MediaBox, computed from the millimetre size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalveNex
{
	// Mehrseitiges PDF aus Seitenbildern. Unkomprimiert (/DeviceRGB, ohne /FlateDecode); jedes Bild
	// füllt seine Seite ganz aus.
	public static class PdfExport
	{
		public static void Save(string path, IList<BitmapSource> pages, double widthMm, double heightMm)
		{
			using (var fs = File.Create(path))
			{
				// Entry 0 stands for the free object 0, so the list index equals the object number
				// and Count equals /Size.
				var offsets = new List<long> { 0 };
				Action<string> write = s =>
				{
					var b = System.Text.Encoding.ASCII.GetBytes(s);
					fs.Write(b, 0, b.Length);
				};
				Action<int, string> obj = (id, s) =>
				{
					offsets.Add(fs.Position);
					write(id + " 0 obj\n" + s + "\nendobj\n");
				};
				write("%PDF-1.4\n");
				obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
				// Page i is object 3+3i, so the first two pages are 3 and 6.
				obj(2, "<< /Type /Pages /Count " + pages.Count + " /Kids [" + string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => (3 + i * 3) + " 0 R")) + "] >>");
				// 25.4 mm is 72 pt, so 100 mm becomes 283.46457 pt. The invariant culture keeps a
				// decimal point in any locale.
				var pt = widthMm * 72.0 / 25.4; // PDF-Punkte
				var ptH = heightMm * 72.0 / 25.4;
				var ptx = pt.ToString("0.#####", CultureInfo.InvariantCulture);
				var pty = ptH.ToString("0.#####", CultureInfo.InvariantCulture);
				for (var i = 0; i < pages.Count; i++)
				{
					var page = 3 + i * 3;
					obj(page, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + ptx + " " + pty + "] /Resources << /XObject << /Im " + (page + 2) + " 0 R >> >> /Contents " + (page + 1) + " 0 R >>");
					// The cm operator scales the unit image square to the full page, so each image
					// fills its page whatever its pixel aspect.
					var content = "q " + ptx + " 0 0 " + pty + " 0 0 cm /Im Do Q\n";
					// Only ASCII is written here, so the character count equals the byte count for
					// /Length.
					obj(page + 1, "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");

					// Rgb24 with stride width×3 has no row padding and matches 8-bit DeviceRGB; an
					// 800×600 image gives 1,440,000 bytes. The image object is written directly
					// rather than through obj because its data is binary.
					var bs = new FormatConvertedBitmap(pages[i], PixelFormats.Rgb24, null, 0);
					int stride = bs.PixelWidth * 3;
					var px = new byte[stride * bs.PixelHeight];
					bs.CopyPixels(px, stride, 0);
					offsets.Add(fs.Position);
					write((page + 2) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + bs.PixelWidth + " /Height " + bs.PixelHeight +
						" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length " + px.Length + " >>\nstream\n");
					fs.Write(px, 0, px.Length);
					write("\nendstream\nendobj\n");
				}
				var xref = fs.Position;
				// Each entry is exactly 20 bytes: a ten-digit offset, a space, a five-digit
				// generation, a space, the type letter, a space and a newline.
				write("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n");
				foreach (var o in offsets.Skip(1)) write(o.ToString("D10") + " 00000 n \n");
				write("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
			}
		}
	}
}
