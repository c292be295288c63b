/*
 * The library's one short example: fills a label with the rows of a data table and prints the
 * text of every item for each row, as far as the licence state allows.
 *
 *     SeriesText <label> <table>
 */
using System;
using System.Collections.Generic;
using RalveNex;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("SeriesText <label> <table>");
            return 2;
        }
        try
        {
            License.State licence = License.Aktuell();
            if (!licence.DatenErlaubt)
                throw new Exception("Der Seriendruck aus einer Tabelle ist ohne Lizenz nach dem Testzeitraum nicht möglich.");

            LabelDocument label = Importer.Open(args[0]).Document;
            List<Dictionary<string, string>> rows = DataImport.Read(args[1]);
            if (rows.Count > licence.MaxSerie)
            {
                Console.Error.WriteLine("Nur die ersten " + licence.MaxSerie + " von " + rows.Count + " Zeilen.");
                rows = rows.GetRange(0, licence.MaxSerie);
            }

            int number = label.SequenceStart;
            foreach (Dictionary<string, string> row in rows)
            {
                Console.WriteLine(number.ToString("D" + label.SequenceDigits) + ":");
                foreach (LabelItem item in label.Items)
                    Console.WriteLine("  " + Store.Resolve(item.Text, row, number, label.SequenceDigits));
                number++;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
