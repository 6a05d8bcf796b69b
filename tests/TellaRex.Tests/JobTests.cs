using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TellaRex;
using Xunit;

/// <summary>One test a job, through the program's own classes, against the dashboard's stand-in.</summary>
public class JobTests
{
    [Fact]
    public void SettingsDialogRefusesWhatIsMissingThenTrustsTheDashboardAndSaves()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox())
        {
            var refusals = new System.Collections.Generic.List<string>();
            DialogResult result = DialogResult.None;
            Ui.Run(() =>
            {
                using (var form = new SettingsForm(box.Settings))
                {
                    // The clicks are made from Shown so they act on a live form inside
                    // ShowDialog's message loop.
                    form.Shown += (_, __) =>
                    {
                        var save = Ui.Field<Button>(form, "save");
                        var wow = Ui.Field<ComboBox>(form, "wow");
                        Ui.Field<TextBox>(form, "url").Text = stub.Url;
                        wow.Text = box.Wow;
                        // First save: address and WoW folder are set but no token, so the first
                        // refusal expected is about the token.
                        save.PerformClick();
                        refusals.Add(Ui.Field<Label>(form, "message").Text);
                        Ui.Field<TextBox>(form, "token").Text = Stub.Token;
                        // Second save: the token is now set but the folder is cleared, so the
                        // refusal moves on to the WoW folder.
                        wow.Text = "";
                        save.PerformClick();
                        refusals.Add(Ui.Field<Label>(form, "message").Text);
                        wow.Text = box.Wow;
                        // The dashboard's own certificate is trusted when the dialog asks.
                        Ui.Every(() =>
                        {
                            // Any other visible form is taken as the question, since the settings
                            // form is the only one open before it.
                            var question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                            if (question != null) question.DialogResult = DialogResult.Yes;
                            return question != null;
                        });
                        save.PerformClick();
                    };
                    result = form.ShowDialog();
                }
            });
            Assert.Equal(new[] { "Paste your push token first.", "Choose your World of Warcraft folder." }, refusals);
            Assert.Equal(DialogResult.OK, result);
            // Reading config.json into a fresh Settings checks what reached the disk, not what the
            // dialog's Settings holds in memory.
            var saved = new Settings(box.Settings.FilePath);
            Assert.Equal(stub.Url, saved.Get("url"));
            Assert.Equal(box.Wow, saved.Get("wow_dir"));
            // Each flag is read with a default of false, so the test passes only if all three were
            // stored as true.
            Assert.True(saved.Flag("tsm", false) && saved.Flag("auto_update_app", false) && saved.Flag("auto_update_addon", false));
            // The stored token must be sealed with the "dpapi:" prefix while Token still gives
            // back the plain value.
            Assert.StartsWith("dpapi:", saved.Get("token"));
            Assert.Equal(Stub.Token, saved.Token);
            // The decoded certificates are compared rather than the PEM text, so a saved copy that
            // differs only in layout still passes.
            Assert.Equal(Certificates.ReadPem(File.ReadAllText(stub.Pem)), Certificates.ReadPem(File.ReadAllText(saved.Get("cafile"))));
        }
    }

    [Fact]
    public void BribenoIsSentOnceAndAgainWhenItChanges()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            Assert.Equal(0, new SyncEngine(box.Settings, false).UploadOnce());
            Assert.Equal(1, box.Said("Sent BRIBENO (SAMPLE): 2 characters; updated Aldric-Silvermoon: bags, gold; Maelis-Silvermoon: gold, professions; 3 new auction records"));
            // The hash kept in config.json stops a restarted engine from sending the same bytes.
            var reread = new Settings(box.Settings.FilePath);
            // Exactly one sent hash is kept, and its key is the BRIBENO.lua path.
            Assert.EndsWith("BRIBENO.lua", reread.Sent.Keys.Single());
            // A new engine built from the reread settings sees the same bytes and hash, so the
            // count of "Sent BRIBENO" lines stays at one.
            new SyncEngine(reread, false).UploadOnce();
            Assert.Equal(1, box.Said("Sent BRIBENO"));
            // An appended newline changes the bytes and so the hash, but no Lua value. Age dates
            // the file back so the engine doesn't skip it as still being written.
            File.AppendAllText(box.SavedFile("BRIBENO.lua"), "\n");
            Sandbox.Age(box.SavedFile("BRIBENO.lua"));
            new SyncEngine(reread, false).UploadOnce();
            Assert.Equal(1, box.Said("Sent BRIBENO (SAMPLE): 2 characters, nothing new"));
        }
    }

    [Fact]
    public void TradeSkillMasterSalesAreSentOnlyWhenTsmIsOn()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            // With tsm off, no TSM upload may be logged at all.
            box.Settings.Set(("tsm", false));
            new SyncEngine(box.Settings).UploadOnce();
            Assert.Equal(0, box.Said("Sent TSM"));
            box.Settings.Set(("tsm", true));
            Assert.Equal(0, new SyncEngine(box.Settings).UploadOnce());
            // Only the accounting lines go: the stand-in reads them as Lua and would refuse the whole file.
            Assert.Equal(1, box.Said("Sent TSM sales (SAMPLE): 5 new of 5 records (3 auction sales)"));
        }
    }

    [Fact]
    public void BribenoAddonIsInstalledUpdatedAndNeverDowngraded()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            var engine = new SyncEngine(box.Settings);
            // The WoW copy has no BRIBENO addon yet, so the first check installs the served 1.0.0
            // and its two files.
            engine.CheckUpdates(false);
            Assert.Equal("1.0.0", Wow.InstalledVersion(box.Wow));
            Assert.Equal(1, box.Said("Installed the BRIBENO addon 1.0.0 (2 files)"));
            stub.Serve("BRIBENO", "2.0.0");
            // With addon updates off, 2.0.0 is only announced and 1.0.0 stays installed.
            box.Settings.Set(("auto_update_addon", false));
            engine.CheckUpdates(false);
            Assert.Equal(1, box.Said("BRIBENO addon 2.0.0 is on the dashboard (you have 1.0.0). Automatic addon updates are off"));
            Assert.Equal("1.0.0", Wow.InstalledVersion(box.Wow));
            box.Settings.Set(("auto_update_addon", true));
            engine.CheckUpdates(false);
            Assert.Equal(1, box.Said("Updated the BRIBENO addon 1.0.0 → 2.0.0 (2 files)"));
            // Editing the installed .toc makes the local copy newer than the dashboard's, and the
            // engine must leave it rather than downgrade to 2.0.0.
            Sandbox.SetVersion(Path.Combine(Wow.AddonFolder(box.Wow), "BRIBENO.toc"), "3.0.0");
            engine.CheckUpdates(false);
            Assert.Equal(1, box.Said("BRIBENO addon 3.0.0 is installed, newer than the dashboard's 2.0.0: leaving it."));
            Assert.Equal("3.0.0", Wow.InstalledVersion(box.Wow));
        }
    }

    [Fact]
    public void ExtraAddonsTheDashboardListsAreInstalled()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            var engine = new SyncEngine(box.Settings);
            Assert.Equal(new[] { "ExtraSample" }, engine.UpdateExtraAddons(false));
            Assert.Equal("0.2.0", Wow.InstalledVersion(box.Wow, "ExtraSample"));
            // The second run installs nothing, since the installed 0.2.0 already matches the
            // served version.
            Assert.Empty(engine.UpdateExtraAddons(false));
        }
    }

    [Fact]
    public void PriceFileIsRefreshedInTheAddonFolder()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            var engine = new SyncEngine(box.Settings);
            Assert.False(engine.UpdatePrices());   // no addon folder to hold it yet
            // The prices file goes into the BRIBENO addon folder, so the addon is installed first.
            engine.CheckUpdates(true);
            engine.UploadOnce();   // the sales that the prices come from
            Assert.True(engine.UpdatePrices());
            Assert.Equal(2, engine.LastPrices.Value.Items);
            Assert.Contains("[\"i:2589\"] = 160,", File.ReadAllText(Path.Combine(Wow.AddonFolder(box.Wow), "PriceData.lua")));
            Assert.Equal(1, box.Said("Prices updated (2 items)"));
            // The price text is the same as before, so nothing is rewritten and false is expected.
            Assert.False(engine.UpdatePrices());   // unchanged
        }
    }

    [Fact]
    public void SelfUpdateIsRefusedUnsignedBadlySignedOrSwitchedOff()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            string release = Path.Combine(stub.Data, "TellaRex.exe");
            // Three bytes make a release whose hash differs from the running program, with no .sig
            // yet, so the version call carries a sync entry without a signature.
            File.WriteAllBytes(release, new byte[] { 1, 2, 3 });
            var engine = new SyncEngine(box.Settings);
            engine.CheckUpdates(true);
            Assert.Equal(1, box.Said("A new TellaRex is on the dashboard but it isn't signed: keeping this one."));
            // 128 hex zeros have the length of the signatures in the Ed25519 vectors in RuleTests,
            // so the signature is read but fails to verify.
            File.WriteAllText(release + ".sig", new string('0', 128));
            engine.CheckUpdates(true);
            Assert.Equal(1, box.Said("Couldn't update TellaRex: the new TellaRex's signature doesn't check out, so it was NOT installed."));
            box.Settings.Set(("auto_update_app", false));
            engine.CheckUpdates(true);
            Assert.Equal(1, box.Said("A new TellaRex is on the dashboard. Automatic updates are off"));
            // None of the three checks may have installed anything.
            Assert.False(engine.Updated);
        }
    }

    [Fact]
    public void OfflineIsSaidOnceAndBackOnlineWhenTheDashboardAnswers()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            var engine = new SyncEngine(box.Settings);
            stub.Stop();
            engine.CheckUpdates(true);
            engine.UploadOnce();
            Assert.True(engine.Offline);
            Assert.Equal(1, box.Said("Can't reach the dashboard"));
            // Start reuses the same port and data folder, so the certificate already saved there
            // and pinned in the settings still matches.
            stub.Start();
            engine.CheckUpdates(true);
            Assert.False(engine.Offline);
            Assert.Equal(1, box.Said("Back online"));
        }
    }

    [Fact]
    public void MainWindowWatchesShowsTheUploadAndQuits()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            string status = null, sent = null;
            Ui.Run(() =>
            {
                using (var show = new EventWaitHandle(false, EventResetMode.AutoReset))
                using (var form = new MainForm(false, false, show))
                {
                    var until = DateTime.Now.AddSeconds(60);
                    DateTime? restarted = null;
                    // The poll reads the labels until the upload shows, then restarts the worker
                    // twice. It clicks Quit once a second "Watching" line has been logged and 5
                    // seconds have passed, or after the 60 second limit, so Application.Run always
                    // returns within Ui.Run's 120 seconds.
                    Ui.Every(() =>
                    {
                        if (restarted == null)
                        {
                            status = Ui.Field<Label>(form, "status").Text;
                            sent = Ui.Field<Label>(form, "sentValue").Text;
                            // Settings confirmed twice while the worker still runs.
                            if (sent.Contains("BRIBENO (SAMPLE)")) { form.RestartWorker(); form.RestartWorker(); restarted = DateTime.Now; }
                        }
                        bool done = restarted != null && box.Said("Watching for WoW saves") >= 2 && DateTime.Now > restarted.Value.AddSeconds(5);
                        if (done || DateTime.Now > until)
                            ((Button)Ui.All(form).Single(c => c is Button && c.Text == "Quit")).PerformClick();
                        return done;
                    });
                    Application.Run(form);
                }
            });
            Assert.Equal("● Watching for WoW saves", status);
            Assert.Contains("BRIBENO (SAMPLE): 2 characters; updated", sent);
            // One new worker, not two.
            Assert.Equal(2, box.Said("Watching for WoW saves"));
        }
    }

    [Fact]
    public void LogIsWrittenAndRotatedPastAMillionBytes()
    {
        using (new Sandbox())
        {
            Log.StartFile();
            Log.Say("hello");
            // A log line is a time stamp, two spaces and the text, ended by CRLF.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  hello\r\n$", File.ReadAllText(Log.FilePath));
            // A file of exactly 1,000,000 bytes is not past the limit, so StartFile keeps it.
            File.WriteAllBytes(Log.FilePath, new byte[1000000]);
            Log.StartFile();
            Assert.True(File.Exists(Log.FilePath));
            // One more byte makes 1,000,001. The next StartFile moves the file to
            // TellaRex.old.log, and no new log exists until something is said.
            File.AppendAllText(Log.FilePath, "x");
            Log.StartFile();
            Assert.False(File.Exists(Log.FilePath));
            Assert.Equal(1000001, new FileInfo(Path.Combine(Settings.ConfigDir, "TellaRex.old.log")).Length);
        }
    }

    [Fact]
    public void StartWithWindowsIsSetFollowsTheExeAndIsNeverTurnedOnByRefresh()
    {
        try
        {
            // The Run value names the exe in quotes followed by --tray.
            Startup.Set(true, "/opt/a/TellaRex.exe");
            Assert.True(Startup.Enabled);
            // While start-up is on, Refresh rewrites the path to the exe it is given.
            Startup.Refresh("/opt/b/TellaRex.exe");
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"/opt/b/TellaRex.exe\" --tray", key.GetValue("TellaRex"));
            Startup.Set(false, "/opt/b/TellaRex.exe");
            Assert.False(Startup.Enabled);
            // Once start-up is off, Refresh must not turn it back on.
            Startup.Refresh("/opt/c/TellaRex.exe");
            Assert.False(Startup.Enabled);
        }
        finally { Startup.Set(false, ""); }
    }
}
