using System ;
using System.Collections.Generic ;
using System.Diagnostics ;
using System.IO ;
using System.Linq ;
using System.Net.Http ;
using System.Security.Cryptography ;
using System.Text ;
using System.Threading ;

namespace TellaRex
{
    public sealed class SyncEngine
    {
        private static readonly byte[] ReleaseKey = Ed25519.FromHex("a19d34cfa6214cbb56ff21ea563da12215fad9b7cf818c2fefb3c4660d0492a2");   // public half of the release signing key
        public const int CheckSeconds = 10;
        private const int UpdateSeconds = 1800;
        private const string PriceFile = "PriceData.lua";

        private readonly Settings settings;
        private readonly Dashboard dashboard;
        private readonly string wowDir;
        private readonly bool tsm;
        private readonly Dictionary<string, string> sent;
        private string pricesSha;
        private readonly HashSet<string> said = new HashSet<string>();

        /// <summary>True while the last poll or upload couldn't reach the dashboard.</summary>
        public volatile bool Offline;
        /// <summary>When the session file (BRIBENO or TSM) last went to the dashboard, and what the upload said.</summary>
        public (DateTime At, string Text)? LastSent;
        /// <summary>When the price file was last refreshed, and how many item prices it holds.</summary>
        public (DateTime At, int Items)? LastPrices;
        /// <summary>Set once a new TellaRex has been downloaded and started; the caller should quit.</summary>
        public volatile bool Updated;

        public SyncEngine(Settings settings, bool tsm = true)
        {
            this.settings = settings;
            // A missing wow_dir becomes an empty string, and slashes are turned into backslashes
            // with any trailing one dropped, so Path.Combine builds the same paths however the
            // folder was typed.
            this.wowDir = (settings.Get("wow_dir") ?? "").Replace('/', '\\').TrimEnd('\\');
            this.dashboard = new Dashboard(settings.Get("url"), settings.Get("cafile"), settings.Token);
            // TSM uploads run only when the caller allows them and the tsm setting isn't switched
            // off.
            this.tsm = tsm && settings.Flag("tsm", true);
            this.sent = settings.Sent;
        }

        private static string Sha256(byte[] data)
        {
            // Lowercase hex without dashes, 64 characters; every checksum comparison here expects
            // exactly this form.
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private void SayOnce(string key, string text)
        {
            // The keys live only in memory, so each message is said once per engine. Putting a
            // version in the key lets a newer release be announced again.
            if (said.Add(key)) Log.Say(text);
        }

        private void Reached()
        {
            // Only the change from offline to online is logged, so a working connection stays
            // quiet.
            if (!Offline) return;
            Offline = false;
            Log.Say("Back online: the dashboard can be reached again.");
        }

        private void Failed(string what, Exception error)
        {
            if (error is UnreachableError)
            {
                // Repeated failures while offline stay silent; Reached clears the flag and logs
                // the recovery.
                if (!Offline)
                {
                    Offline = true;
                    Log.Say("Can't reach the dashboard (is this PC online?). TellaRex keeps trying every " + CheckSeconds + " seconds and says when it's back; nothing is lost meanwhile.");
                }
                return;
            }
            Log.Say(what + ": " + error.Message);
        }

        private static bool Expected(Exception e)
        {
            // Anything not in this list propagates out of CheckUpdates and UploadOnce instead of
            // being logged.
            return e is IOException || e is UnauthorizedAccessException || e is DashboardError || e is UnreachableError || e is InvalidOperationException
                || e is InvalidDataException || e is FormatException || e is HttpRequestException || e is KeyNotFoundException
                || e is InvalidCastException || e is ArgumentException || e is CryptographicException;
        }

        // ---------------- prices ----------------

        /// <summary>Fetches the dashboard's price file into the BRIBENO addon folder if it changed; true if it was refreshed.</summary>
        public bool UpdatePrices()
        {
            string target = Path.Combine(Wow.AddonFolder(wowDir), PriceFile);
            if (!Directory.Exists(Path.GetDirectoryName(target))) return false;   // the addon isn't installed yet
            byte[] body = dashboard.Request("/api/bribeno/prices", null, true, 120);
            // Both checks run before anything is written, so a response that isn't a price file
            // never replaces the existing one.
            if (!Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 64)).StartsWith("-- BRIBENO prices") ||
                Encoding.UTF8.GetString(body).IndexOf("BRIBENO_PRICE_DATA", StringComparison.Ordinal) < 0)
                throw new InvalidDataException("the dashboard sent something that isn't a price file");
            string sha = Sha256(body);
            // pricesSha starts null, so the first check after start always writes the file. It is
            // also rewritten if the file has disappeared.
            if (sha == pricesSha && File.Exists(target)) return false;
            string tmp = Path.ChangeExtension(target, ".tmp");
            // The download goes to a temporary file first, so a failed write leaves the current
            // price file untouched.
            File.WriteAllBytes(tmp, body);
            if (File.Exists(target)) File.Replace(tmp, target, null);
            else File.Move(tmp, target);
            pricesSha = sha;
            int items = 0;   // each entry starts a line with "["
            // Example: the first line "-- BRIBENO prices" followed by "\n[1]=…" and "\n[2]=…"
            // counts 2. An entry on the very first line isn't counted.
            for (int i = 0; i + 1 < body.Length; i++)
                if (body[i] == '\n' && body[i + 1] == '[') items++;
            LastPrices = (DateTime.Now, items);
            Log.Say(string.Format("Prices updated ({0:N0} items). In game, /reload to see them.", items));
            return true;
        }

        // ---------------- updates ----------------

        public static string ExePath
        {
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>
        /// Downloads and starts a newer TellaRex if the dashboard has one. The new copy must match
        /// the sha256 that the dashboard's version file publishes and carry a valid Ed25519 signature
        /// by ReleaseKey; otherwise it is never installed. True once one has been started.
        /// </summary>
        private bool UpdateSelf(Dictionary<string, object> info)
        {
            object syncObj;
            if (!info.TryGetValue("sync", out syncObj)) return false;
            var sync = syncObj as Dictionary<string, object>;
            object shaObj;
            if (sync == null || !sync.TryGetValue("sha256", out shaObj)) return false;
            string sha = shaObj as string;
            if (sha == null) return false;
            string exe = ExePath;
            // The running exe already matches the published hash, so there is nothing newer to
            // install.
            if (Sha256(File.ReadAllBytes(exe)) == sha) return false;
            if (!settings.Flag("auto_update_app", true))
            {
                SayOnce("app", "A new TellaRex is on the dashboard. Automatic updates are off: switch them on in Settings to install it.");
                return false;
            }
            object sigObj;
            var sig = sync.TryGetValue("signature", out sigObj) ? sigObj as string : null;
            // A missing signature is refused before anything is downloaded.
            if (string.IsNullOrEmpty(sig))
            {
                SayOnce("unsigned", "A new TellaRex is on the dashboard but it isn't signed: keeping this one.");
                return false;
            }
            byte[] body = dashboard.Request(Convert.ToString(sync["url"]), null, false, 300);
            // The hash is checked first, then the signature over the same bytes. Both must pass
            // before the running exe is touched.
            if (Sha256(body) != sha) throw new InvalidDataException("the TellaRex download was damaged; try again later");
            bool ok;
            // A signature that isn't valid hex counts as a failed check.
            try { ok = Ed25519.Verify(ReleaseKey, body, Ed25519.FromHex(sig)); }
            catch (FormatException) { ok = false; }
            if (!ok) throw new InvalidDataException("the new TellaRex's signature doesn't check out, so it was NOT installed. Tell the dashboard's owner.");

            ReplaceRunningExe(exe, body);
            Log.Say("Updated TellaRex. Starting the new version…");
            // exe now holds the new bytes, so this starts the new version from the same path.
            Process.Start(new ProcessStartInfo(exe, "--tray --after-update") { UseShellExecute = false });
            return true;
        }

        /// <summary>Swap the running exe for new bytes. Windows can rename a file that is running,
        /// so: write new.exe, exe -> old.exe, new.exe -> exe, and old.exe is removed next start.</summary>
        private static void ReplaceRunningExe(string exe, byte[] body)
        {
            string dir = Path.GetDirectoryName(exe);
            string name = Path.GetFileNameWithoutExtension(exe);
            string fresh = Path.Combine(dir, name + ".new.exe");
            string old = Path.Combine(dir, name + ".old.exe");
            File.WriteAllBytes(fresh, body);
            // File.Move throws if the destination exists, so a leftover old copy is removed first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            // If the new file can't take the exe's name, the old exe is moved back to its path,
            // and the error still propagates.
            try { File.Move(fresh, exe); }
            catch (Exception) { File.Move(old, exe); throw; }
        }

        /// <summary>Call at startup: drop the exe left behind by the last self-update.</summary>
        public static void RemoveOldExe()
        {
            try
            {
                string exe = ExePath;
                string old = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".old.exe");
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception) { }   // still locked, missing, or the exe path moved
        }

        private void UpdateAddon(Dictionary<string, object> info, bool quiet)
        {
            string version = Convert.ToString(info["version"]);
            string installed = Wow.InstalledVersion(wowDir);
            // An equal or newer installed version is left alone, so the dashboard never downgrades
            // the addon.
            if (installed != null && Wow.CompareVersions(installed, version) >= 0)
            {
                if (!quiet) Log.Say(installed == version ? "BRIBENO addon " + installed + " is installed and up to date." : "BRIBENO addon " + installed + " is installed, newer than the dashboard's " + version + ": leaving it.");
                return;
            }
            // A first install (installed is null) ignores auto_update_addon; only updates need it.
            if (installed != null && !settings.Flag("auto_update_addon", true))
            {
                SayOnce("addon " + version, "BRIBENO addon " + version + " is on the dashboard (you have " + installed + "). Automatic addon updates are off: switch them on in Settings to install it.");
                return;
            }
            // A missing version, zip or sha256 key throws KeyNotFoundException, which CheckUpdates
            // logs.
            byte[] zip = dashboard.Request(Convert.ToString(info["zip"]), null, false, 60);
            if (Sha256(zip) != Convert.ToString(info["sha256"])) throw new InvalidDataException("the addon download was damaged; try again");
            int files = Wow.InstallAddon(zip, wowDir);
            pricesSha = null;   // the install replaced the addon folder: rewrite the price file on the next check
            Log.Say(string.Format("{0} the BRIBENO addon {1}{2} ({3} files) in {4}.",
                installed != null ? "Updated" : "Installed", installed != null ? installed + " → " : "", version, files, Wow.AddonFolder(wowDir)));
            Log.Say(installed != null ? "In game: type /reload (or restart WoW) to load it." : "Start WoW (or /reload) and make sure BRIBENO is ticked in the AddOns list on the character screen.");
        }

        /// <summary>Installs any other addons the dashboard lists. Runs once per update check.
        /// Returns the names it installed.</summary>
        public List<string> UpdateExtraAddons(bool quiet)
        {
            var installedNow = new List<string>();
            Dictionary<string, object> listing;
            try { listing = dashboard.Json("/api/bribeno/addons", null, true, 60); }
            catch (DashboardError error) when (error.Status == 404) { return installedNow; }

            foreach (var dict in List(listing, "addons").OfType<Dictionary<string, object>>())
            {
                object nameObj;
                string name = Convert.ToString(dict.TryGetValue("name", out nameObj) ? nameObj : "");
                // The name becomes a folder and file name, so anything that doesn't match
                // AddonName is skipped.
                if (name == Wow.Addon || !Wow.AddonName.IsMatch(name)) continue;   // BRIBENO itself is the core addon above
                string version = Convert.ToString(dict["version"]);
                string installed = Wow.InstalledVersion(wowDir, name);
                if (installed != null && Wow.CompareVersions(installed, version) >= 0)
                {
                    if (!quiet) Log.Say(name + " " + installed + " is installed and up to date.");
                    continue;
                }
                if (installed != null && !settings.Flag("auto_update_addon", true))
                {
                    SayOnce(name + " " + version, name + " " + version + " is on the dashboard (you have " + installed + "). Automatic addon updates are off: switch them on in Settings to install it.");
                    continue;
                }

                byte[] zip = dashboard.Request(Convert.ToString(dict["zip"]), null, true, 60);
                // A damaged download throws out of the loop, so the remaining addons wait for the
                // next check.
                if (Sha256(zip) != Convert.ToString(dict["sha256"])) throw new InvalidDataException("the " + name + " download was damaged; try again");
                int files = Wow.InstallAddon(zip, wowDir, name);
                Log.Say(string.Format("{0} {1} {2}{3} ({4} files). In game: /reload (or restart WoW) and make sure it's ticked in the AddOns list.",
                    installed != null ? "Updated" : "Installed", name, installed != null ? installed + " → " : "", version, files));
                installedNow.Add(name);
            }
            return installedNow;
        }

        // ---------------- checking for updates ----------------

        public void CheckUpdates(bool quiet)
        {
            try
            {
                var info = dashboard.Json("/api/bribeno/version", null, false, 60);
                // Any answer counts as reaching the dashboard, even if the update steps below
                // fail.
                Reached();
                // A failed self-update is logged and the addon check still runs. A started update
                // ends the check at once.
                try { if (UpdateSelf(info)) { Updated = true; return; } }
                catch (Exception e) when (Expected(e)) { Failed("Couldn't update TellaRex", e); }
                UpdateAddon(info, quiet);
            }
            catch (Exception e) when (Expected(e)) { Failed("Couldn't check for updates", e); }
            // These run even if the version file couldn't be fetched. Prices come last because an
            // addon install replaces the folder that holds PriceData.lua.
            try { UpdateExtraAddons(quiet); }
            catch (Exception e) when (Expected(e)) { Failed("Couldn't update the extra addons", e); }
            try { UpdatePrices(); }
            catch (Exception e) when (Expected(e)) { Failed("Couldn't update the prices", e); }
        }

        // ---------------- the watch loop ----------------

        private void Send(string path, string endpoint, byte[] body, Func<string, Dictionary<string, object>, string> describe)
        {
            string sha = Sha256(body);
            string previous;
            if (sent.TryGetValue(path, out previous) && previous == sha) return;   // the dashboard already has these bytes
            var result = dashboard.Json(endpoint, body, true, 60);   // an upload can take a while
            // The hash is recorded only after the upload succeeded, so a failed upload is retried
            // on the next pass.
            sent[path] = sha;
            settings.Set(("sent", sent.ToDictionary(kv => kv.Key, kv => (object)kv.Value)));   // remember across restarts
            Reached();
            string text = describe(path, result);
            LastSent = (DateTime.Now, text);
            Log.Say(text);
        }

        /// <summary>Uploads every session file that's newer than last time; returns the number that failed.</summary>
        public int UploadOnce()
        {
            // identical bytes never upload twice (see Send); bytes that changed always do.
            var uploads = new List<(string Path, string Endpoint, Func<string, byte[]> Body, Func<string, Dictionary<string, object>, string> Describe)>();
            foreach (string path in Wow.SavedFiles(wowDir, "BRIBENO.lua"))
                uploads.Add((path, "/api/bribeno/upload", File.ReadAllBytes, DescribeBribeno));
            if (tsm)
            {
                uploads.AddRange(Wow.SavedFiles(wowDir, "TradeSkillMaster.lua").Select(path => (path, "/api/my-auctions/import",
                    (Func<string, byte[]>)(f => Encoding.UTF8.GetBytes(Wow.AccountingText(Wow.ReadText(f)))), (Func<string, Dictionary<string, object>, string>)DescribeTsm)));
            }
            int errors = 0;
            foreach (var (path, endpoint, body, describe) in uploads)
            {
                // Each file is tried on its own: a failure is counted and logged, and the other
                // files still go.
                try {
                    // A skipped file is picked up on a later pass, at most CheckSeconds later.
                    if (DateTime.Now - File.GetLastWriteTime(path) < TimeSpan.FromSeconds(2)) continue;   // a save is in flight
                    Send(path, endpoint, body(path), describe);
                }
                catch (Exception e) when (Expected(e)) { errors++; Failed("Couldn't send " + Path.GetFileName(path) + " (" + Wow.Account(path) + ")", e); }
            }
            return errors;
        }

        private static List<object> List(Dictionary<string, object> d, string key)
        {
            object v;
            // JSON arrays may arrive as object[] or ArrayList. A missing key or any other type
            // gives an empty list.
            if (d.TryGetValue(key, out v)) { var arr = v as object[]; if (arr != null) return arr.ToList(); var al = v as System.Collections.ArrayList; if (al != null) return al.Cast<object>().ToList(); }
            return new List<object>();
        }

        private static string DescribeBribeno(string path, Dictionary<string, object> result)
        {
            // Example: two characters, one with updated ["bags"], and 3 ledger records added gives
            // "Sent BRIBENO (NAME): 2 characters; updated Char: bags; 3 new auction records".
            // Trailing dashes are trimmed from character names.
            var characters = List(result, "characters").OfType<Dictionary<string, object>>().ToList();
            var updated = characters.Where(c => List(c, "updated").Count > 0)
                .Select(c => Convert.ToString(c["character"]).TrimEnd('-') + ": " + string.Join(", ", List(c, "updated"))).ToList();
            int added = result.ContainsKey("ledger") && result["ledger"] as Dictionary<string, object> != null
                && ((Dictionary<string, object>)result["ledger"]).ContainsKey("added") ? Convert.ToInt32(((Dictionary<string, object>)result["ledger"])["added"]) : 0;
            return string.Format("Sent BRIBENO ({0}): {1} character{2}", Wow.Account(path), characters.Count, characters.Count != 1 ? "s" : "")
                + (updated.Count > 0 ? "; updated " + string.Join("; ", updated) : "")
                + (added > 0 ? string.Format("; {0} new auction record{1}", added, added != 1 ? "s" : "") : "")
                + (updated.Count == 0 && added == 0 ? ", nothing new" : "");
        }

        private static string DescribeTsm(string path, Dictionary<string, object> r)
        {
            // Counts missing from the response show as 0.
            Func<string, int> n = k => r.ContainsKey(k) ? Convert.ToInt32(r[k]) : 0;
            return string.Format("Sent TSM sales ({0}): {1} new of {2} records ({3} auction sales)", Wow.Account(path), n("added"), n("records"), n("auction_sales"));
        }

        /// <summary>The watch loop: poll for updates, watch for saved-file changes, and stop when
        /// `stop` is signalled. `wake` can be signalled to force an immediate upload pass and update
        /// check. Returns early once a new BRIBENO release has started; Updated is then set and the
        /// caller quits.</summary>
        public void Run(WaitHandle stop, AutoResetEvent wake)
        {
            // The first check isn't quiet, so the addon status is reported at start. A self-update
            // returns here before anything is uploaded.
            CheckUpdates(false);
            if (Updated) return;
            UploadOnce();
            Log.Say("Watching for WoW saves (on log-out or /reload).");
            var lastCheck = DateTime.Now;
            var handles = new WaitHandle[] { stop, wake };
            while (true)
            {
                // WaitAny returns 0 for stop, 1 for wake and WaitHandle.WaitTimeout after
                // CheckSeconds, so a timeout counts as unforced.
                int which = WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(CheckSeconds));
                if (which == 0) break;   // stop
                bool forced = (which == 1);
                UploadOnce();
                // Unforced passes check for updates only after UpdateSeconds (30 minutes). A wake
                // always checks, and not quietly.
                if (!forced && (DateTime.Now - lastCheck).TotalSeconds <= UpdateSeconds) continue;
                lastCheck = DateTime.Now;
                CheckUpdates(!forced);
                if (Updated) break;   // the new exe is running; hand over to it
            }
        }
    }
}
