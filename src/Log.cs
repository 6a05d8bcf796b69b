using System;
using System.IO;
using System.Text;

namespace TellaRex
{
    public static class Log
    {
        private static readonly object gate = new object();

        public static event Action<string> Line;
        /// <summary>
        /// Kept in the same folder as config.json.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Settings.ConfigDir, "TellaRex.log"); } }

        public static void StartFile()
        {
            // A file someone else has open is just skipped; rotation is tried again next run.
            try
            {
                Directory.CreateDirectory(Settings.ConfigDir);
                FileInfo info = new FileInfo(FilePath);
                // Above 1,000,000 bytes, the log moves to TellaRex.old.log and replaces the
                // previous one, so there are at most two files.
                if (info.Exists && info.Length > 1000000)
                {
                    string old = Path.Combine(Settings.ConfigDir, "TellaRex.old.log");
                    if (File.Exists(old)) File.Delete(old);
                    info.MoveTo(old);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public static void Say(string text)
        {
            // The 10-character "HH:mm:ss  " prefix is what AddLine skips before matching message
            // text.
            string stamped = string.Format("{0:HH:mm:ss}  {1}", DateTime.Now, text);
            lock (gate)
            {
                // The file line adds the date. The lock keeps lines from different threads from
                // interleaving.
                try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd") + " " + stamped + "\r\n", new UTF8Encoding(false)); }
                catch (IOException) { } // an open log file must not fail the sync
                catch (UnauthorizedAccessException) { }
            }
            // Copied first so a handler removed in between cannot cause a null call. Handlers run
            // on the caller's thread, outside the lock.
            var line = Line;
            if (line != null) line(stamped);
        }
    }
}
