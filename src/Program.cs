/*
 * Starts the app as a single instance for each config folder, and gives the form the command-line
 * flags. A named mutex decides which process runs; a later launch sets a named show event and
 * exits, and the running MainForm's waiter thread turns that into showing its window. The owner
 * prepares logging, TLS, old-exe cleanup and the startup entry, then runs MainForm. If that
 * throws, the error is logged and shown. It also serves the version string and the embedded icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TellaRex
{
    public static class Program
    {
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// Set by Main before anything reads flags through Has.
        /// </summary>
        public static string[] Args = new string[0];

        /// <summary>
        /// A flag matches only as a whole argument, ignoring case, so "--TRAY" counts but
        /// "--tray=1" does not.
        /// </summary>
        public static bool Has(string flag)
        {
            return Args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name is derived from the lower-cased config folder: the first 6 bytes of its
        /// SHA-256, as 12 hex digits. Launches that share a config folder share the mutex and show
        /// event; a different folder gets its own.
        /// </summary>
        private static string InstanceName()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Settings.ConfigDir.ToLowerInvariant()));
                return "TellaRex-" + BitConverter.ToString(h, 0, 6).Replace("-", "").ToLowerInvariant();
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Args = args;
            string name = InstanceName();
            // The Local\ prefix keeps both names within the current logon session.
            using (Mutex mutex = new Mutex(false, @"Local\" + name))
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + name + "-show"))
            {
                bool owns;
                // After an update the previous process may still hold the mutex, so this waits up
                // to 20 seconds; otherwise it only tries once, without waiting.
                try { owns = mutex.WaitOne(Has("--after-update") ? 20000 : 0); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns)
                {
                    // Another instance owns the mutex, so it is asked to show its window and this
                    // process exits successfully.
                    show.Set();
                    return 0;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Rotation runs before any Log.Say, so the first lines of this run go into the
                    // fresh file.
                    Log.StartFile();
                    Dashboard.UseModernTls();
                    SyncEngine.RemoveOldExe();
                    Startup.Refresh(SyncEngine.ExePath);
                    // --tray starts hidden, and --no-tsm turns off the form's tsm option.
                    using (MainForm form = new MainForm(Has("--tray"), !Has("--no-tsm"), show))
                    {
                        // Settings opens after Load so the dialog has a created parent window.
                        if (Has("--setup"))
                            form.Load += (_, __) => form.BeginInvoke(new Action(form.OpenSettings));
                        Application.Run(form);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    // Say what happened. A window that closes on its own teaches nobody anything.
                    try { Log.Say("TellaRex stopped: " + ex.GetType().Name + ": " + ex.Message); } catch (Exception) { }
                    MessageBox.Show("TellaRex stopped:\n\n" + ex.Message + "\n\nThe log is in " + Log.FilePath + ".",
                        "TellaRex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Reads the embedded icon again on each call and asks for the image closest to size×size.
        /// </summary>
        public static Icon AppIcon(int size)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bribeno.ico"))
                return new Icon(s, size, size);
        }
    }
}
