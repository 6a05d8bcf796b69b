/*
 * Lets a person edit the dashboard address, push token, World of Warcraft folder and options, and
 * stores them only after the dashboard has answered. The constructor builds one top-down panel
 * with small builder helpers and fills each field from the saved settings. Save checks the token
 * and folder and normalizes the address. It then runs Connect on a worker thread, which probes the
 * version endpoint and may fetch, show and store a private certificate. Finally it writes every
 * setting in one call, clearing the sent record when the address or token changed, and adjusts
 * start-with-Windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TellaRex {
  // The settings window: the one place a person needs.
  public sealed class SettingsForm : Form {
    /// <summary>
    /// Used when no address is saved, and again by NormalUrl when the field is left blank.
    /// </summary>
    public const string DefaultUrl = "https://dashboard.example";

    private readonly Settings settings;
    private readonly TextBox url, token;
    private readonly ComboBox wow;
    private readonly CheckBox autoApp, autoAddon, tsm, startup;
    private readonly Label message;
    private readonly Button save;

    public SettingsForm(Settings settings) {
      this.settings = settings;
      Text = "TellaRex settings";
      Icon = Program.AppIcon(32);
      BackColor = Theme.Bg;
      ForeColor = Theme.Text;
      Font = Theme.Body;
      AutoScaleMode = AutoScaleMode.Dpi;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      var body = new FlowLayoutPanel {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        Padding = new Padding(18), BackColor = Theme.Bg,
      };
      Controls.Add(body);

      // ----- the dashboard -------------------------------------------------
      Heading("Dashboard address", null, body);
      url = TextField(settings.Get("url") ?? DefaultUrl, body);

      // Only changes the hint text; the saved token itself is never put back into the field.
      bool signedIn = !string.IsNullOrEmpty(settings.Get("token"));
      Heading("Push token",
        "Links TellaRex to your dashboard account. On the dashboard: sign in, click your name " +
        "(top right) and Make a new token." + (signedIn ? " One is saved: paste a new one only to change it." : ""),
        body);
      // Starts blank, so a blank field on Save means keep the saved token.
      token = TextField("", body, secret: true);

      // ----- WoW ------------------------------------------------------------
      Heading("World of Warcraft folder",
        @"The one with Interface and WTF in it, e.g. …\World of Warcraft\_forever_", body);
      var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
      var folders = Wow.FindFolders();
      wow = new ComboBox { Width = 404, BackColor = Theme.Field, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
      wow.Items.AddRange(folders.ToArray());
      // Prefers the saved folder, then the first folder found, then empty; the text need not be
      // one of the listed items.
      wow.Text = settings.Get("wow_dir") ?? (folders.Count > 0 ? folders[0] : "");
      row.Controls.Add(wow);
      var browse = Theme.MakeButton("Browse…", (_, __) => Browse(), false);
      browse.Margin = new Padding(6, 0, 0, 0);
      row.Controls.Add(browse);
      body.Controls.Add(row);

      // ----- options ---------------------------------------------------------
      Heading("Options", null, body);
      autoApp = Check("Update TellaRex automatically", settings.Flag("auto_update_app", true), body);
      autoAddon = Check("Update the BRIBENO addon automatically", settings.Flag("auto_update_addon", true), body);
      tsm = Check("Also send TradeSkillMaster sales from this PC", settings.Flag("tsm", true), body);
      // Reads the live registry and startup-folder state rather than a stored setting.
      startup = Check("Start TellaRex with Windows (in the tray)", Startup.Enabled, body);

      message = Theme.MakeLabel("", Theme.Small, Theme.Amber);
      message.MaximumSize = new Size(500, 0);
      message.Margin = new Padding(0, 12, 0, 0);
      body.Controls.Add(message);

      // ----- buttons ----------------------------------------------------------
      var buttons = new FlowLayoutPanel {
        FlowDirection = FlowDirection.RightToLeft, Width = 500, AutoSize = true, Margin = new Padding(0, 10, 0, 0),
      };
      var cancel = Theme.MakeButton("Cancel", (_, __) => Close(), false);
      cancel.Margin = Padding.Empty;
      // Save is awaited inside the handler, so the form stays responsive while Connect runs.
      save = Theme.MakeButton("Save", async (_, __) => await Save(), true);
      buttons.Controls.Add(cancel);
      buttons.Controls.Add(save);
      body.Controls.Add(buttons);

      // Enter saves and Esc closes.
      AcceptButton = save;
      CancelButton = cancel;
    }

    protected override bool ShowWithoutActivation {
      // When MainForm.NoTray is true the window is shown without taking focus.
      get { return MainForm.NoTray; }
    }

    void Browse() {
      using (var dialog = new FolderBrowserDialog {
        Description = @"World of Warcraft folder (…\_forever_)", SelectedPath = wow.Text, ShowNewFolderButton = false,
      }) {
        // A cancelled dialog leaves the typed folder unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK) wow.Text = dialog.SelectedPath;
      }
    }

    static string NormalUrl(string value) {
      value = (string.IsNullOrWhiteSpace(value) ? DefaultUrl : value.Trim()).TrimEnd('/');
      int scheme = value.IndexOf("://", StringComparison.Ordinal);
      return value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        ? value
        : "https://" + (scheme >= 0 ? value.Substring(scheme + 3) : value);
    }

    void Say(string text, Color color) {
      message.Text = text;
      message.ForeColor = color;
    }

    /// <summary>
    /// A 404 means the server answered but lacks the BRIBENO endpoint. Any other status is passed
    /// through as its message.
    /// </summary>
    static string NotReady(string address, DashboardError e) {
      // Any status other than 404 is reported with the error's own message.
      return e.Status == 404
        ? address + " answered, but it doesn't support BRIBENO yet (it needs updating to the latest version). Ask the admin."
        : address + " answered with an error: " + e.Message;
    }

    // Check the address before saving, so nobody ends up saving a dashboard this
    // program can't talk to. A private server shows its certificate's fingerprint
    // and asks first; an unreadable address throws with a reason to show.
    string Connect(string address) {
      // A saved certificate is reused only for the same address as before; a changed address
      // always starts from the public check.
      string saved = address == settings.Get("url") ? settings.Get("cafile") : null;
      if (!string.IsNullOrEmpty(saved) && System.IO.File.Exists(saved)) {
        try {
          // A DashboardError means the server answered but refused, so it is reported at once. Any
          // other failure falls through to the fresh check.
          new Dashboard(address, saved).Json("/api/bribeno/version", auth: false, timeoutSeconds: 15);
          return saved;
        } catch (DashboardError e) { throw new InvalidOperationException(NotReady(address, e)); }
        catch { /* The saved certificate no longer matches: check again below. */ }
      }
      try {
        // Success here returns null, and Save stores that as cafile, dropping any earlier
        // certificate file.
        new Dashboard(address).Json("/api/bribeno/version", auth: false, timeoutSeconds: 15);
        return null;
      } catch (DashboardError e) {
        throw new InvalidOperationException(NotReady(address, e));
      } catch (Exception e) when (e is System.IO.IOException || e is UnreachableError || e is System.Net.Http.HttpRequestException) {
        byte[] der;
        try {
          der = Certificates.Fetch(address);
        } catch (Exception inner) {
          throw new InvalidOperationException(
            "Can't reach " + address + ": " + inner.Message + ". Check the address and that this PC is online.");
        }
        // Not signed by a public certificate: trust it once, by fingerprint.
        string fingerprint = Certificates.Fingerprint(der);
        // Connect runs under Task.Run, so the prompt is marshalled to the form's thread with
        // Invoke and its result is cast back to bool.
        bool ok = (bool)Invoke(() =>
          MessageBox.Show(this,
            address + " uses its own certificate. Its fingerprint is:\n\n" + fingerprint +
            "\n\nAn admin can compare it with the server's certificate. It only changes if the server gets a new one." +
            "\n\nTrust it?", "Trust the dashboard's certificate?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        if (!ok) throw new InvalidOperationException("The dashboard's certificate was not trusted, so nothing was saved.");
        System.IO.Directory.CreateDirectory(Settings.ConfigDir);
        string path = System.IO.Path.Combine(Settings.ConfigDir, "dashboard-cert.pem");
        // Always the same file name, so a newly trusted certificate replaces the previous one.
        System.IO.File.WriteAllText(path, Certificates.ToPem(der));
        try {
          // Confirms the stored certificate actually works. Failures other than DashboardError
          // propagate to Save, and the file stays written.
          new Dashboard(address, path).Json("/api/bribeno/version", auth: false, timeoutSeconds: 15);
        } catch (DashboardError refused) {
          throw new InvalidOperationException(NotReady(address, refused));
        }
        return path;
      }
    }

    async Task Save() {
      string newToken = token.Text.Trim();
      // A blank field is accepted only when a token is already saved.
      if (newToken.Length == 0 && string.IsNullOrEmpty(settings.Get("token"))) {
        Say("Paste your push token first.", Theme.Amber);
        return;
      }
      // Trailing separators are dropped, so "D:\Games\WoW\" is stored as "D:\Games\WoW".
      string folder = wow.Text.Trim().TrimEnd('\\', '/');
      if (folder.Length == 0) {
        Say("Choose your World of Warcraft folder.", Theme.Amber);
        return;
      }
      // Answering No returns silently, with no message shown.
      if (!Wow.LooksLikeWow(folder) &&
          MessageBox.Show(this, folder + @" has no Interface or WTF folder. Use it anyway?",
            "TellaRex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

      string address = NormalUrl(url.Text);
      Say("Connecting…", Theme.Muted);
      // Blocks a second click during the await; the finally block restores the button and cursor
      // on success and on error.
      save.Enabled = false;
      UseWaitCursor = true;
      string cafile;
      try {
        cafile = await Task.Run(() => Connect(address));
      } catch (Exception e) {
        Say(e.Message, Theme.Red);
        return;
      } finally {
        save.Enabled = true;
        UseWaitCursor = false;
      }
      // A new address or a new token makes it right to push from scratch once.
      bool reset = address != settings.Get("url") || (newToken.Length > 0 && newToken != SafeToken());
      // All keys are written in one call. A new token is sealed before storing, otherwise the
      // saved value is kept as it is, and sent is either emptied or copied unchanged.
      settings.Set(("url", address), ("cafile", cafile),
        ("token", newToken.Length > 0 ? Settings.Seal(newToken) : settings.Get("token")),
        ("wow_dir", folder), ("tsm", tsm.Checked), ("auto_update_app", autoApp.Checked),
        ("auto_update_addon", autoAddon.Checked), ("sent", reset ? new Dictionary<string, object>() : ToObjects(settings.Sent)));
      try {
        // Runs whenever the choice changed, and on every save while it is checked, which rewrites
        // the Run entry with the current exe path. A failure is only logged, because the settings
        // are already saved.
        if (startup.Checked != Startup.Enabled || startup.Checked) Startup.Set(startup.Checked, SyncEngine.ExePath);
      } catch (Exception e) {
        Log.Say("Couldn't change starting with Windows: " + e.Message);
      }
      Log.Say("Settings saved.");
      // Tells the caller of ShowDialog that the settings changed.
      DialogResult = DialogResult.OK;
      Close();
    }

    string SafeToken() {
      // Any exception from reading the token is treated as no readable token.
      try { return settings.Token; } catch { return null; }
    }

    /// <summary>
    /// Copies the string values into an object-valued dictionary, the form used for the sent entry
    /// passed to Set.
    /// </summary>
    static Dictionary<string, object> ToObjects(Dictionary<string, string> d) {
      var o = new Dictionary<string, object>();
      foreach (var p in d) o[p.Key] = p.Value;
      return o;
    }

    // ----- small builders -----

    static void Heading(string text, string hint, FlowLayoutPanel body) {
      var label = Theme.MakeLabel(text, Theme.Bold);
      label.Margin = new Padding(0, 10, 0, 2);
      body.Controls.Add(label);
      // With no hint, only the bold label is added.
      if (hint == null) return;
      var note = Theme.MakeLabel(hint, Theme.Small, Theme.Muted);
      // A zero height with a 500-pixel width lets the note wrap and grow downward.
      note.MaximumSize = new Size(500, 0);
      note.Margin = new Padding(0, 0, 0, 4);
      body.Controls.Add(note);
    }

    static TextBox TextField(string value, FlowLayoutPanel body, bool secret = false) {
      // With secret set, the typed characters are masked.
      var box = new TextBox {
        Text = value, Width = 500, BackColor = Theme.Field, ForeColor = Theme.Text,
        BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret,
      };
      body.Controls.Add(box);
      return box;
    }

    static CheckBox Check(string text, bool value, FlowLayoutPanel body) {
      // Each box is added to the panel in call order, which fixes its place in the layout.
      var box = new CheckBox { Text = text, Checked = value, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2) };
      body.Controls.Add(box);
      return box;
    }
  }
}
