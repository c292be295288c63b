/*
 * A plain record with settable properties for one print job: printer, driver and port, label and
 * page sizes in millimetres, offsets, driver form data, resolution, feed values before and after,
 * queue, result and rating. It holds no logic of its own.
 */
using System;

namespace RalveNex
{
	public class Druckeintrag
	{
		public string Kennung { get; set; } public string Zeit { get; set; }
		public string Drucker { get; set; } public string Treiber { get; set; } public string Anschluss { get; set; }
		public int Anzahl { get; set; }
		public double BreiteMm { get; set; } public double HoeheMm { get; set; }
		public double SeitenHoeheMm { get; set; } public double OffsetX { get; set; } public double OffsetY { get; set; }
		public bool AusTreiberliste { get; set; }
		public bool GroesseBestaetigt { get; set; }
		public int PapierKennung { get; set; }
		public string Formularname { get; set; } public double TreiberBreiteMm { get; set; } public double TreiberHoeheMm { get; set; }
		public double DruckflaecheBreiteMm { get; set; } public double DruckflaecheHoeheMm { get; set; }
		public int Dpi { get; set; }
		public int Druckart { get; set; }
		public string TreiberVorlage { get; set; }
		public int PrivatAb { get; set; } public int PrivatLaenge { get; set; }
		public int VorschubOffset { get; set; }
		public int VorschubVorher { get; set; } public int VorschubNachher { get; set; }
		public bool VorschubUmgestellt { get; set; }
		/// <summary>
		/// A nullable bool has three states; null means no value was recorded.
		/// </summary>
		public Nullable<bool> VorschubBleibt { get; set; }
		public string Warteschlange { get; set; } public string Ergebnis { get; set; }
		public Nullable<bool> Bewertung { get; set; }
	}
}
