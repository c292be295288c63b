/*
 * Converts a folder of label files in one run. Find walks the folder, optionally its subfolders
 * without following reparse points, and returns the importable files sorted by name. Convert opens
 * each through Importer.Open and saves it as a new own-format file under a unique name, recording
 * format, warnings or error in one BatchEntry per file. Report turns these entries into a
 * plain-text summary with totals and one block per file. A failing file never stops the run; only
 * a false return from the progress callback does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveNex
{
    public sealed class BatchEntry
    {
        public string Source;
        public string Target;
        public string Format;
        public List<string> Warnings;
        public string Error;         // null, wenn umgewandelt
        public BatchEntry() { Warnings = new List<string>(); }
        /// <summary>
        /// Success depends only on Error being null; Target then names the written file.
        /// </summary>
        public bool Ok { get { return Error == null; } }
        public string Name { get { return Path.GetFileName(Source); } }
    }

    /// <summary>Alle Etikettendateien eines Ordners auf einmal -> 1.wien-Etiketten.</summary>
    public static class Batch
    {
        public const int MaxFiles = 2000;

        /// <summary>
        /// Dateien suchen. Ohne Unterordner nur die oberste Ebene; mit Unterordnern die ganze
        /// Struktur durch, ohne Umlenkpunkte daraus (sonst käme man ewig im Kreis oder landete
        /// außerhalb des gewählten Ordners).
        /// </summary>
        public static List<string> Find(string folder, bool withSubfolders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new Exception("Diesen Ordner gibt es nicht.");

            var collected = new List<string>();
            // An explicit stack instead of recursion: folders are popped last in, first out, so
            // the walk is depth first and a deep tree cannot overflow the call stack.
            var pending = new Stack<string>();
            pending.Push(folder);
            bool root = true;
            // Collection stops once more than 100,000 paths are held; the check runs between
            // folders.
            while (pending.Count > 0 && collected.Count <= 100000)
            {
                string current = pending.Pop();
                try { collected.AddRange(Directory.GetFiles(current)); }
                catch (UnauthorizedAccessException)
                {
                    // Access denied on the chosen folder itself is reported to the operator; on
                    // any deeper folder the folder is skipped.
                    if (root)
                        throw new Exception("Auf diesen Ordner darf nicht zugegriffen werden. Waehle einen anderen Ordner.");
                    // Geschützte Unterordner werden übersprungen
                }
                // Zu lange Pfade und Lesefehler: diesen Ordner übergehen
                // und den Rest übernehmen.
                catch (PathTooLongException) { }
                catch (IOException) { }
                if (withSubfolders)
                {
                    try
                    {
                        foreach (string sub in Directory.GetDirectories(current))
                        {
                            // Reparse points are skipped, and so is any folder whose attributes
                            // cannot be read.
                            try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; }
                            catch { continue; }
                            pending.Push(sub);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (PathTooLongException) { }
                    catch (IOException) { }
                }
                root = false;
            }

            // Keeps extensions CanOpen accepts, minus files already in the own format, sorted
            // case-insensitively so the run order is the same every time.
            var found = collected
                .Where(p => Importer.CanOpen(p) && !p.EndsWith(".ralvenex", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (found.Count > MaxFiles)
                throw new Exception(Language.L("In diesem Ordner liegen {0} uebernehmbare Dateien. Das sind mehr als {1} auf einmal. Teile sie bitte auf mehrere Ordner auf.", found.Count, MaxFiles));
            return found;
        }

        /// <summary>
        /// Umwandeln. Jede Datei für sich: eine schlechte bricht nicht den ganzen Lauf ab,
        /// sondern erscheint am Ende als Fehler im Bericht.
        /// </summary>
        public static List<BatchEntry> Convert(IList<string> files, string targetFolder, Func<int, int, string, bool> progress)
        {
            if (string.IsNullOrEmpty(targetFolder)) throw new Exception("Es wurde kein Zielordner gewaehlt.");
            Directory.CreateDirectory(targetFolder);

            var entries = new List<BatchEntry>();
            // Targets handed out in this run, compared case-insensitively: a.btw and a.lbl become
            // "a.ralvenex" and "a (2).ralvenex", even if the first save fails.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < files.Count; i++)
            {
                // Called before each file with index, total and name; returning false ends the run
                // and the entries so far are returned.
                if (progress != null && !progress(i, files.Count, Path.GetFileName(files[i]))) break;

                var entry = new BatchEntry { Source = files[i] };
                // Added before the work, so a file that fails still appears in the report.
                entries.Add(entry);
                // Alles, was Open werfen kann, liegt hier drin - auch das
                // Speichern: ein voller Zielordner ist kein Grund, den ganzen
                // Stapel abzubrechen.
                try
                {
                    var r = Importer.Open(files[i]);
                    entry.Format = r.SourceFormat;
                    entry.Warnings.AddRange(r.Warnings);

                    LabelDocument doc = r.Document;
                    if (string.IsNullOrEmpty(doc.Name) || doc.Name == "Mein Etikett")
                        doc.Name = Path.GetFileNameWithoutExtension(files[i]);
                    Store.Validate(doc);

                    entry.Target = Unique(targetFolder, Path.GetFileNameWithoutExtension(files[i]), used);
                    Store.Save(entry.Target, Store.Encode(doc));
                }
                catch (Exception ex)
                {
                    // The exception text is passed through Language.L; setting Error marks the
                    // entry failed, and Target is cleared so no path to an unwritten file remains.
                    entry.Error = Language.L(ex.Message);
                    entry.Target = null;
                }
            }
            return entries;
        }

        private static string Unique(string folder, string stem, HashSet<string> used)
        {
            // Characters not allowed in file names become '_'; an empty stem becomes "Etikett", a
            // long one is cut to 80 characters, and a stem that Bibliothek.Geraetename accepts is
            // replaced as well.
            foreach (char c in Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '_');
            if (stem.Length == 0) stem = "Etikett";
            if (stem.Length > 80) stem = stem.Substring(0, 80);
            if (Bibliothek.Geraetename(stem)) stem = "Etikett";
            for (int n = 0; n < 10000; n++)
            {
                // The first try is the plain stem, later ones count from 2: "a.ralvenex", "a
                // (2).ralvenex", "a (3).ralvenex"; after 10,000 tries it throws.
                string file = (n == 0 ? stem : stem + " (" + (n + 1) + ")") + ".ralvenex";
                string path = Path.Combine(folder, file);
                if (!used.Contains(path) && !File.Exists(path))
                {
                    used.Add(path);
                    return path;
                }
            }
            throw new Exception("Im Zielordner liegen bereits zu viele Dateien mit diesem Namen.");
        }

        public static string Report(IList<BatchEntry> entries)
        {
            var sb = new StringBuilder();
            int ok = entries.Count(e => e.Ok);
            // Counts only successful entries with warnings, so failures are not counted here.
            int warned = entries.Count(e => e.Ok && e.Warnings.Count > 0);

            sb.AppendLine(Language.L("Stapel-Import 1.ralveNex Studio"));
            sb.AppendLine(DateTime.Now.ToString(Language.DatumFormat + " HH:mm"));
            sb.AppendLine();
            sb.AppendLine(Language.L("Übernommen: {0} von {1}", ok, entries.Count));
            sb.AppendLine(Language.L("Davon mit Hinweisen: {0}", warned));
            sb.AppendLine(Language.L("Fehlgeschlagen: {0}", entries.Count - ok));

            foreach (var e in entries)
            {
                sb.AppendLine();
                // Format is null when Open failed before setting it, and the bracket is then left
                // out.
                sb.AppendLine(e.Name + (e.Format == null ? "" : "  [" + e.Format + "]"));
                // Failed entries show only their error; successful ones list the target name and
                // each warning, both translated.
                if (!e.Ok) { sb.AppendLine("  " + Language.L("FEHLER: {0}", Language.L(e.Error))); continue; }
                sb.AppendLine("  -> " + Path.GetFileName(e.Target));
                foreach (string w in e.Warnings) sb.AppendLine("  " + Language.L("Hinweis: {0}", Language.L(w)));
            }
            return sb.ToString();
        }
    }
}
