/*
 * Finds World of Warcraft install folders, reads and compares addon versions, installs addon zips
 * under Interface\AddOns, and lists per-account saved-variables files for upload. Every member is
 * static, and no state is shared beyond the compiled regexes and the flavor list. A caller picks a
 * flavor folder from FindFolders (or checks one with LooksLikeWow), then passes it as wowDir to
 * the other methods. InstalledVersion and CompareVersions together decide whether InstallAddon
 * runs. SavedFiles, Account, ReadText and AccountingText turn each account's saved file into text
 * to upload.
 */
using System ;
using System.Collections.Generic ;
using System.IO ;
using System.IO.Compression ;
using System.Linq ;
using System.Text ;
using System.Text.RegularExpressions ;
using Microsoft.Win32 ;

namespace TellaRex
{
    public static class Wow
    {
        public const string Addon = "BRIBENO";

        private static readonly string[] Flavors = new[] { "_forever_", "_classic_era_", "_anniversary_", "_classic_", "_retail_" };   // folder of a WoW install includes Interface and WTF; the different installs are Retail, Classic, Classic Era, Anniversary, and forever
        /// <summary>
        /// Allows a letter followed by up to 31 letters, digits or underscores: "BRIBENO" and
        /// "My_Addon2" match, while "2Addon", "a-b" and "../x" don't. InstallAddon relies on this
        /// before building any path from the name.
        /// </summary>
        public static readonly Regex AddonName = new Regex(@"^[A-Za-z][A-Za-z0-9_]{0,31}$", RegexOptions.Compiled);

        /// <summary>Every WoW flavor folder (_retail_, _classic_ and so on) found beside or inside the usual install places, in the order of Flavors.</summary>
        public static List<string> FindFolders()
        {
            var guesses = new List<string>();
            // Both registry views are read; a missing key gives a null RegistryKey, so r?. skips
            // it, and any other failure is swallowed.
            foreach (string key in new[] { @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft", @"SOFTWARE\Blizzard Entertainment\World of Warcraft" })
                try { using (RegistryKey r = Registry.LocalMachine.OpenSubKey(key)) { string p = r?.GetValue("InstallPath") as string; if (p != null) guesses.Add(p); } } catch (Exception) { }
            // Adds fixed guesses such as "E:\Games\World of Warcraft"; the empty parent gives
            // "C:\World of Warcraft".
            foreach (char drive in "CDEFG")
                foreach (string parent in new[] { "Program Files (x86)", "Program Files", "Games", "Blizzard", "" })
                    guesses.Add(Path.Combine(string.Format("{0}:\\", drive), parent, "World of Warcraft"));

            var found = new List<string>();
            foreach (string g in guesses)
            {
                string parent; try { parent = Path.GetDirectoryName(g.TrimEnd('\\', '/')); } catch (Exception) { continue; }
                var candidates = new List<string> { g };
                // Example: for the guess "C:\Games\World of Warcraft", the candidates include
                // "C:\Games\_retail_" beside it and "C:\Games\World of Warcraft\_retail_" inside
                // it.
                foreach (string f in Flavors) { if (parent != null) candidates.Add(Path.Combine(parent, f)); candidates.Add(Path.Combine(g, f)); }
                foreach (string c in candidates)
                    try {
                        if (!Directory.Exists(Path.Combine(c, "Interface")) && !Directory.Exists(Path.Combine(c, "WTF"))) continue;
                        string full = Path.GetFullPath(c).TrimEnd('\\');
                        // Only folders named with a leading underscore are kept, so a guess itself
                        // like "World of Warcraft" is never listed; duplicates differing only in
                        // case are dropped.
                        if (Path.GetFileName(full).StartsWith("_") && !found.Contains(full, StringComparer.OrdinalIgnoreCase)) found.Add(full);
                    } catch (Exception) { }
            }
            // OrderBy is stable, so two folders with the same rank keep the order they were found
            // in.
            return found.OrderBy(f => { int i = Array.IndexOf(Flavors, Path.GetFileName(f)); return i >= 0 ? i : 99; }).ToList();   // an unknown flavor folder sorts last
        }

        public static bool LooksLikeWow(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "Interface")) || Directory.Exists(Path.Combine(folder, "WTF"));
        }

        /// <summary>Version numbers like "1.4.3" compare numerically per part: 1.4.10 > 1.4.9.</summary>
        public static int CompareVersions(string a, string b)
        {
            // Non-digit characters are dropped from each part, so "4b2" reads as 42 and an empty
            // or non-numeric part reads as 0.
            int[] Parts(string v) { return (v ?? "").Split('.').Select(p => { string digits = new string(p.Where(char.IsDigit).ToArray()); return digits.Length > 0 ? int.Parse(digits) : 0; }).ToArray(); }
            var x = Parts(a);
            var y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // A missing part counts as 0, so "2.0" and "2" compare equal; "1.4.10" against
                // "1.4.9" stops at the third part, where 10 > 9 gives 1.
                int t = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (t != 0) return t;
            }
            return 0;
        }

        /// <summary>The addon's folder under Interface\AddOns.</summary>
        public static string AddonFolder(string wowDir, string name = Addon) { return Path.Combine(wowDir, "Interface", "AddOns", name); }

        public static string InstalledVersion(string wowDir, string name = Addon)
        {
            try
            {
                // The first "## Version:" line in the .toc wins; the text after its 11 characters
                // is trimmed. Returns null if no such line exists or the file can't be read, for
                // example because it is missing.
                foreach (string line in File.ReadAllLines(Path.Combine(AddonFolder(wowDir, name), name + ".toc")))
                    if (line.StartsWith("## Version:")) return line.Substring(11).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>Unpacks the addon zip into Interface\AddOns, replacing any previous install; returns the number of files written.
        /// Every file in the zip must sit directly under one directory named after the addon ("BRIBENO/BRIBENO.toc"); anything else is refused.</summary>
        public static int InstallAddon(byte[] zip, string wowDir, string name = Addon)
        {
            if (!AddonName.IsMatch(name)) throw new InvalidDataException("unexpected addon name: " + name);
            string root = Path.Combine(wowDir, "Interface", "AddOns");
            Directory.CreateDirectory(root);
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                // Directory entries end with "/" and are skipped, so the returned count covers
                // files only.
                var entries = archive.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
                foreach (var entry in entries)
                {
                    string[] parts = entry.FullName.Split('/');
                    // All entries are checked before anything is written, so a refused zip leaves
                    // the current install untouched.
                    if (parts.Length != 2 || parts[0] != name || parts[1] == ".." || parts[1] == "." || entry.FullName.Contains(":") || entry.FullName.Contains("\\"))
                        throw new InvalidDataException("unexpected file in the addon download: " + entry.FullName);
                }
                // The staging folder sits in the same AddOns folder as the target, so
                // Directory.Move is a rename on one volume.
                string staging = Path.Combine(root, ".bribeno-" + Guid.NewGuid().ToString("N").Substring(0, 8));   // extract beside the target so the final swap is a rename
                Directory.CreateDirectory(staging);
                try
                {
                    foreach (var entry in entries)
                        entry.ExtractToFile(Path.Combine(staging, entry.Name), true);
                    string target = AddonFolder(wowDir, name);
                    // The old folder is deleted whole, so files dropped from the new release don't
                    // linger.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(staging, target);
                }
                finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                return entries.Count;
            }
        }

        public static List<string> SavedFiles(string wowDir, string name)
        {
            string accounts = Path.Combine(wowDir, "WTF", "Account");
            if (!Directory.Exists(accounts)) return new List<string>();
            // Yields one path per account folder that holds the named file, in ordinal order, or
            // an empty list when WTF\Account is absent.
            return Directory.GetDirectories(accounts).Select(a => Path.Combine(a, "SavedVariables", name)).Where(File.Exists).OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public static string Account(string savedFile) { return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(savedFile))); }   // ".../WTF/Account/NAME/SavedVariables/BRIBENO.lua"

        /// <summary>The TSM accounting records an import needs: sales, buys, cancelled and expired auctions.</summary>
        private static readonly Regex Accounting = new Regex(@"\[""r@((?:[^""\\]|\\.)*)@internalData@(csvSales|csvBuys|csvCancelled|csvExpired)""\]\s*=\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);
        /// <summary>
        /// Each matched record is kept verbatim, one per line, with a trailing newline; text with
        /// no records gives just "\n".
        /// </summary>
        public static string AccountingText(string text) { return string.Join("\n", Accounting.Matches(text).Cast<Match>().Select(m => m.Value)) + "\n"; }

        /// <summary>Reads a saved file as UTF-8; invalid bytes become replacement characters.</summary>
        public static string ReadText(string path) { return new UTF8Encoding(false, false).GetString(File.ReadAllBytes(path)); }
    }
}
