/*
 * Holds the JSON config file in a dictionary behind a lock and reads it with typed getters. The
 * constructor loads whatever parses; Set changes keys and rewrites the whole file through a
 * temporary file. Ready reports whether url, token and wow_dir are all filled in. Seal and Unseal
 * turn the token into a DPAPI-protected "dpapi:" string and back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TellaRex
{
    // Every key of the JSON config file; unknown ones are kept.
    public sealed class Settings
    {
        public readonly string FilePath;
        private readonly System.Collections.Generic.Dictionary<string, object> data;
        private readonly object gate = new object();

        /// <summary>
        /// The APPDATA variable is used first; the special-folder lookup only applies when it is
        /// unset.
        /// </summary>
        public static string ConfigDir
        {
            get
            {
                return Path.Combine(Environment.GetEnvironmentVariable("APPDATA")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIBENO");
            }
        }

        /// <summary>
        /// A missing file, unreadable JSON, or a top-level value that is not an object all leave an
        /// empty dictionary, and no error reaches the caller.
        /// </summary>
        public Settings(string path = null)
        {
            FilePath = path ?? Path.Combine(ConfigDir, "config.json");
            data = new System.Collections.Generic.Dictionary<string, object>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var read = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath, Encoding.UTF8))
                        as System.Collections.Generic.Dictionary<string, object>;
                    if (read != null) data = read;
                }
            }
            catch (Exception) { }
        }

        public string Get(string key)
        {
            // Missing keys and JSON null give null; other values become strings, so the number 5
            // reads as "5".
            lock (gate) { object value; return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null; }
        }

        public bool Flag(string key, bool fallback = true)
        {
            // Only a real JSON boolean counts; a string "false" or a number gives the fallback.
            lock (gate) { object value; return data.TryGetValue(key, out value) && value is bool ? (bool)value : fallback; }
        }

        /// <summary>
        /// Returns a new copy each time, so callers can change it without the lock. If "sent" is
        /// absent or not an object, the copy is empty.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Sent
        {
            get
            {
                var sent = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                lock (gate)
                {
                    object value;
                    if (data.TryGetValue("sent", out value) && value is System.Collections.Generic.Dictionary<string, object>)
                    {
                        foreach (var kv in (System.Collections.Generic.Dictionary<string, object>)value)
                            sent[kv.Key] = Convert.ToString(kv.Value);
                    }
                }
                return sent;
            }
        }

        /// <summary>
        /// Changes are made in memory and the whole dictionary is written, keeping keys this class
        /// never reads. Holding the lock through the write keeps two Set calls from writing the
        /// temp file at the same time. IO errors are not caught and reach the caller.
        /// </summary>
        public void Set(params (string, object)[] values)
        {
            lock (gate)
            {
                foreach (var kv in values) data[kv.Item1] = kv.Item2;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(data), new UTF8Encoding(false));
                // File.Replace is one rename, so a reader never sees half a file.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
        }

        /// <summary>
        /// All three must be non-empty; MainForm treats anything less as not set up.
        /// </summary>
        public bool Ready { get { return !string.IsNullOrEmpty(Get("url")) && !string.IsNullOrEmpty(Get("token")) && !string.IsNullOrEmpty(Get("wow_dir")); } }

        // "dpapi:" marks a token sealed for the current Windows user.
        public string Token { get { return Unseal(Get("token") ?? ""); } }

        /// <summary>
        /// Protected with CurrentUser scope, so only the same Windows user can unseal it.
        /// </summary>
        public static string Seal(string token)
        {
            return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        public static string Unseal(string value)
        {
            // Substring(6) skips the six characters of "dpapi:" before base64-decoding.
            if (value.StartsWith("dpapi:", StringComparison.Ordinal))
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(6)), null, DataProtectionScope.CurrentUser));
            // Without the prefix, a value with no colon is returned whole, and otherwise only the
            // text after the first colon is returned, so "abc:xyz" gives "xyz".
            int colon = value.IndexOf(':');
            return colon < 0 ? value : value.Substring(colon + 1);
        }
    }
}
