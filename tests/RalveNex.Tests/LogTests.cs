/*
 * Checks the print log and the error log. PrintLog.Anhaengen stores a print job and returns its
 * id, Bewerten rates that job afterwards, and Bericht renders the jobs and any unexpected errors
 * as one text report. Fehlerlog keeps only exceptions of types other than plain Exception and can
 * be emptied.
 */
using System;
using System.IO;
using Xunit;

namespace RalveNex.Tests
{
    public class LogTests : TempFolder
    {
        [Fact]
        public void ReportShowsJobRatingAndPrintMode()
        {
            string id = PrintLog.Anhaengen(new Druckeintrag
            {
                Drucker = "Etikettendrucker", BreiteMm = 100, HoeheMm = 50, SeitenHoeheMm = 53,
                DruckflaecheBreiteMm = 100, DruckflaecheHoeheMm = 53, Dpi = 203, PrivatLaenge = 64,
                Druckart = 7, VorschubOffset = -1, Ergebnis = "gedruckt"
            });
            PrintLog.Bewerten(id, false);

            string report = PrintLog.Bericht();
            // Druckart 7 has no known name, so the report shows the raw number in parentheses.
            Assert.Contains("Druckart:     unbekannt (7)", report);
            Assert.Contains("Seitenhöhe:   53 mm", report);
            // This text comes from the bad rating given by Bewerten(id, false).
            Assert.Contains("es kamen leere Etiketten heraus", report);
            // The test expects this job to be the only one, so the log must start empty in each
            // test.
            Assert.Single(PrintLog.Liste());
        }

        [Fact]
        public void JobThatFailedBeforeTheDriverShowsOnlyRequestAndResult()
        {
            // With no printer or DPI values set, the job is reported as failed before the driver,
            // and driver details such as Druckart are left out.
            PrintLog.Anhaengen(new Druckeintrag { BreiteMm = 62, HoeheMm = 29, Druckart = 3, Ergebnis = "abgebrochen" });
            string report = PrintLog.Bericht();
            Assert.Contains("Der Auftrag scheiterte, bevor der Treiber", report);
            Assert.DoesNotContain("Druckart:", report);
        }

        [Fact]
        public void ErrorLogKeepsOnlyUnexpectedErrorsAndEmpties()
        {
            Fehlerlog.Melde("Drucken", new Exception("eine eigene Meldung"));
            // A plain Exception is not recorded, so the log stays empty. A subclass such as
            // InvalidOperationException is recorded with its type name.
            Assert.Equal("", Fehlerlog.Letzte(40));

            Fehlerlog.Melde("Drucken", new InvalidOperationException("kaputt"));
            Assert.Contains("InvalidOperationException: kaputt", Fehlerlog.Letzte(40));
            Assert.Contains("Unerwartete Fehler", PrintLog.Bericht());

            Fehlerlog.Leeren();
            Assert.Equal("", Fehlerlog.Letzte(40));
            // After Leeren the log reads empty, and the log file in the test folder is absent.
            Assert.False(File.Exists(Path.Combine(Folder, "fehler-protokoll.txt")));
        }
    }
}
