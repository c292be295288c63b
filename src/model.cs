/*
 * Plain data classes for a label layout, its placed elements, one printer's roll and offset
 * settings, and a saved draft. They hold no logic beyond constructor defaults and the roll pitch.
 * JavaScriptSerializer, which core.cs uses through Json.Lesen, calls the parameterless constructor
 * and then fills the settable public properties. So the defaults set in a constructor apply to any
 * property missing from the stored text.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RalveNex
{
    /// <summary>
    /// One placed element. It carries the properties of every element kind at once. Properties that
    /// a kind does not use keep their defaults.
    /// </summary>
    public class LabelItem
    {
        public string Kind { get; set; }
        public string Text { get; set; }
        public string ImageData { get; set; }  // PNG base64
        public string Ecc { get; set; }      // Fehlerkorrektur: einzelner Buchstabe L/M/Q/H
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double FontSize { get; set; }
        public double Rotation { get; set; }
        public bool Bold { get; set; }
        public string Align { get; set; }

        public string Font { get; set; }
        public bool Klartext { get; set; }     // mit Klartext des Strichcodes
        public bool Kursiv { get; set; }
        public bool Invers { get; set; }       // Schrift weiss auf schwarzem Grund
        public bool Gefuellt { get; set; }
        public double Rahmen { get; set; }     // Strichstaerke in mm, 0 = kein Rahmen
        public double Ecken { get; set; }      // Eckenrundung eines Kastens in mm
        public int Verhaeltnis { get; set; }   // 2D-Code: Breite/Hoehe-Verhaeltnis in Prozent
        public bool NichtDrucken { get; set; } // 2D-Code: nicht mitdrucken
        public bool Gesperrt { get; set; }     // Position gegen versehentliches Verschieben
        public bool SchriftAnpassen { get; set; } // 1D-Code: Schriftgroesse waehlt den groessten Text, der hineinpasst
        public string DatumOk { get; set; }    // Datumsformat ist bestaetigt

        /// <summary>
        /// New elements start as a 50 × 10 text box at (5, 5), in the same units as the document
        /// size. Because the serializer runs this constructor first, a stored element without Kind
        /// or Align reads back as "Text" and "Links".
        /// </summary>
        public LabelItem()
        {
            Kind = "Text"; Text = "Neuer Text";
            X = 5; Y = 5; Width = 50; Height = 10;
            FontSize = 12; Align = "Links";
        }
    }

    /// <summary>
    /// The whole label: its name and size, the sequence numbering settings, the ordered element
    /// list, and informational fields from the template file.
    /// </summary>
    public class LabelDocument
    {
        public int Version { get; set; }
        // Nur für die Anzeige: der Wert kommt aus der Datei, berechnet wird nichts daraus.
        public double VorlagenSeiteBreite { get; set; }
        public double VorlagenSeiteHoehe { get; set; }
        // Woher die genauer gemessenen Werte in dieser Datei stammen.
        // Leer bedeutet: nicht gesagt.
        public string TreiberVorlage { get; set; }
        public string TreiberGeraet { get; set; }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        // Laufnummer: Startwert und Stellenzahl.
        public int SequenceStart { get; set; }
        public int SequenceDigits { get; set; }

        /// <summary>
        /// The constructor always sets an empty list, so this is only null if stored text sets it
        /// to null explicitly.
        /// </summary>
        public List<LabelItem> Items { get; set; }

        public LabelDocument()
        {
            Version = 1;
            Name = "Mein Etikett";
            Width = 101.6;  // 4 Zoll
            Height = 152.4; // 6 Zoll
            SequenceStart = 1;
            SequenceDigits = 4;
            Items = new List<LabelItem>();
        }
    }

    /// <summary>
    /// Settings for one printer. These cover the position offsets, the outcome of the last job and
    /// the format of the loaded roll. Rolle in core.cs reads them before printing.
    /// </summary>
    public class PrinterProfile
    {
        public string Name { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public string TearOffNote { get; set; }
        // Hat der letzte Auftrag an diesem Gerät zusammengepasst?
        // true = ja, false = nein, null = noch gar nicht rausgekommen.
        public bool? LetzterDruckGut { get; set; }
        /// <summary>
        /// Stored as text. Rolle parses it with the invariant culture and round-trip kind, so text
        /// written with ToString("o") compares correctly. Text that cannot be parsed counts as
        /// missing.
        /// </summary>
        public string LetzterDruckAm { get; set; }
        public bool OhneVorschub { get; set; }

        // Format der Rolle: Breite und Höhe des bedruckten Etiketts sowie der Abstand bis
        // zum nächsten.
        public double RolleBreite { get; set; }
        public double RolleHoehe { get; set; }
        public double RolleLuecke { get; set; }

        // 0 = nicht gesagt, 1 = Etiketten mit Lücken, 2 = Endlosmaterial.
        public int Medienart { get; set; }

        // Wann die gemerkten Rollenmaße zuletzt bestätigt wurden. Ohne diesen Zeitpunkt
        // sind sie nur geraten.
        public string RolleBestaetigtAm { get; set; }

        // Teilung = Höhe + Lücke.
        public double Teilung()
        {
            // A non-positive height means no roll is stored, and 0 tells callers the pitch is
            // unknown. A negative gap counts as 0. Height 50 with gap 3 gives 53; with gap -2 it
            // gives 50.
            if (RolleHoehe <= 0) return 0;
            return RolleHoehe + Math.Max(0, RolleLuecke);
        }

        public int Druckart { get; set; }

        public bool BarTenderTreiberAus { get; set; }
    }

    /// <summary>
    /// A document bundled with two paths, a save-time string and a format number.
    /// </summary>
    public class Draft
    {
        public LabelDocument Document { get; set; }
        public string FilePath { get; set; }
        public string DataPath { get; set; }
        public string SavedAt { get; set; }
        public int FormatVersion { get; set; }
    }
}
