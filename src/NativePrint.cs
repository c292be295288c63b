/*
 * The native print path's words for the support report. PrintLog.Bericht shows the print mode
 * of each job (Druckeintrag.Druckart, PrinterProfile.Druckart) through DruckartWort. No file of
 * the library names the modes' values, so every value is shown with its number, as Vorschubwort
 * does for a feed mode it does not know.
 */
namespace RalveNex
{
    public static class NativePrint
    {
        public static string DruckartWort(int druckart)
        {
            return "unbekannt (" + druckart + ")";
        }
    }
}
