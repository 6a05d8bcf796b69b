using System;
using System.IO;
using Microsoft.Win32;

namespace TellaRex {
  // Starting with Windows, via the per-user Run key, with "--tray" so it
  // returns to the tray instead of opening its window.
  public static class Startup {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "TellaRex";

    // The launcher older versions wrote to the Startup folder; the Run key replaces it.
    static string OldLauncher {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TellaRex.cmd"); }
    }

    public static bool Enabled {
      get {
        // Either the Run value or the old launcher counts as enabled, so older installs show as
        // on.
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
          return key?.GetValue(Name) != null || File.Exists(OldLauncher);
      }
    }

    public static void Set(bool on, string exe) {
      using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) {
        // Quoted so an exe path with spaces still starts.
        if (on) key.SetValue(Name, '"' + exe + '"' + " --tray");
        else key.DeleteValue(Name, false);
      }
      try {
        // The old launcher is removed either way. Failing to remove it is ignored.
        if (File.Exists(OldLauncher)) File.Delete(OldLauncher);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }

    // Keep start-with-Windows pointing at the current exe, so a program moved between
    // folders keeps starting.
    public static void Refresh(string exe) {
      try {
        bool stale = File.Exists(OldLauncher);
        bool wrong;
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) {
          string value = key?.GetValue(Name) as string;
          // A missing value is not "wrong", so Refresh never turns startup on by itself.
          wrong = value != null && !value.Contains(exe);
        }
        // An old launcher alone is migrated to the Run key.
        if (stale || (Enabled && wrong)) Set(true, exe);
      } catch { /* A refusal elsewhere can't be helped from here. */ }
    }
  }
}
