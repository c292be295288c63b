/*
 * Reads a whole PDF file into a pinned managed array and opens it from memory with PDFium, which
 * reads those bytes in place while the document is open. Each instance owns the document handle
 * and the pin; Dispose closes the document first and only then releases the pin. Every page query
 * loads the page and closes it again. Render draws into a native bitmap, copies its pixels into a
 * frozen WPF image, and destroys the native bitmap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RalveNex
{
	// PDF → Bild ohne Microsoft Office, ohne Ghostscript, ohne Installer.
	//
	// PDFium kommt als pdfium.dll im Unterordner x64 neben der EXE.
	public sealed class NativePdf : IDisposable
	{
		const string Dll = "x64/pdfium.dll";

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_InitLibrary();
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr length, string password);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_CloseDocument(IntPtr document);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDF_GetPageCount(IntPtr document);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_ClosePage(IntPtr page);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern float FPDF_GetPageWidthF(IntPtr page);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern float FPDF_GetPageHeightF(IntPtr page);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDFBitmap_GetStride(IntPtr bitmap);

		/// <summary>
		/// Runs FPDF_InitLibrary once per process, before the type is first used.
		/// </summary>
		static NativePdf() { FPDF_InitLibrary(); }

		IntPtr handle;
		/// <summary>
		/// Keeps the file bytes fixed in memory; it must outlive the document handle, because
		/// PDFium reads from that buffer.
		/// </summary>
		GCHandle pin;

		public NativePdf(string path)
		{
			// The size is checked before reading, so a 150 MB file is rejected without being
			// loaded.
			if (new FileInfo(path).Length > 100000000L)
				throw new Exception(Language.L("PDF-Datei darf höchstens 100 MB groß sein."));
			var data = File.ReadAllBytes(path);
			pin = GCHandle.Alloc(data, GCHandleType.Pinned);
			// A null password means only unencrypted files open. On failure the pin is freed here
			// because Dispose never runs for a constructor that throws.
			handle = FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), new UIntPtr((uint)data.Length), null);
			if (handle == IntPtr.Zero)
			{
				pin.Free();
				throw new Exception(Language.L("PDF konnte nicht geöffnet werden. Die Datei ist beschädigt oder passwortgeschützt."));
			}
		}

		public int PageCount { get { return FPDF_GetPageCount(handle); } }

		/// <summary>
		/// Returns an open page that the caller must close with FPDF_ClosePage; PageSize and Render
		/// do so in finally.
		/// </summary>
		IntPtr Page(int index)
		{
			if (index < 0 || index >= PageCount) throw new Exception(Language.L("PDF-Seite nicht vorhanden."));
			var p = FPDF_LoadPage(handle, index);
			if (p == IntPtr.Zero) throw new Exception(Language.L("PDF-Seite konnte nicht geladen werden."));
			return p;
		}

		/// <summary>
		/// Returns the size in PDF points (1/72 inch), as PDFium reports it.
		/// </summary>
		public Size PageSize(int index)
		{
			var p = Page(index);
			try { return new Size(FPDF_GetPageWidthF(p), FPDF_GetPageHeightF(p)); }
			finally { FPDF_ClosePage(p); }
		}

		// Rendert eine Seite in der gewünschten Auflösung auf weißen Grund.
		public BitmapSource Render(int index, int dpi)
		{
			var p = Page(index);
			var bmp = IntPtr.Zero;
			try
			{
				// Points are scaled to pixels and rounded up. For example, an A4 page of 595×842
				// pt at 300 dpi gives 2480×3509 px, about 8.7 megapixels. The long multiply keeps
				// the product from overflowing int.
				var w = (int)Math.Ceiling(FPDF_GetPageWidthF(p) / 72f * dpi);
				var h = (int)Math.Ceiling(FPDF_GetPageHeightF(p) / 72f * dpi);
				if (w <= 0 || h <= 0 || (long)w * h > 25000000L)
					throw new Exception(Language.L("PDF-Seite ist zu groß (maximal 25 Megapixel)."));
				bmp = FPDFBitmap_Create(w, h, 0);
				if (bmp == IntPtr.Zero) throw new Exception(Language.L("Nicht genügend Speicher für die PDF-Seite."));
				// Without an alpha channel, the white fill makes unpainted areas of the page come
				// out white.
				FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
				FPDF_RenderPageBitmap(bmp, p, 0, 0, w, h, 0, 1);
				// The stride can exceed width×4 because of padding, so the copy takes
				// stride×height bytes and passes the same stride on. Bgr32 matches PDFium's 4-byte
				// pixel layout without alpha.
				var stride = FPDFBitmap_GetStride(bmp);
				var px = new byte[stride * h];
				Marshal.Copy(FPDFBitmap_GetBuffer(bmp), px, 0, px.Length);
				var result = BitmapSource.Create(w, h, dpi, dpi, System.Windows.Media.PixelFormats.Bgr32, null, px, stride);
				// Freezing makes the image usable from other threads; it owns its own pixel copy,
				// so destroying the native bitmap below does not affect it.
				result.Freeze();
				return result;
			}
			finally
			{
				if (bmp != IntPtr.Zero) FPDFBitmap_Destroy(bmp);
				FPDF_ClosePage(p);
			}
		}

		public void Dispose()
		{
			// Safe to call twice, because the handle is zeroed and the pin is checked.
			if (handle != IntPtr.Zero) { FPDF_CloseDocument(handle); handle = IntPtr.Zero; }
			if (pin.IsAllocated) pin.Free();
		}
	}
}
