using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using TellaRex;

// The tests share the process's APPDATA, working directory and Log, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The dashboard's stand-in (stubs/dashboard) on a free port, with a data folder of its own
/// that starts with the sample addons.</summary>
sealed class Stub : IDisposable
{
    public const string Token = "test-token";
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string Data = Sandbox.NewFolder();
    public readonly int Port;
    Process process;

    public Stub()
    {
        Sandbox.Copy(Path.Combine(Repo, "stubs", "dashboard", "data", "addons"), Path.Combine(Data, "addons"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Start();
    }

    public string Url { get { return "https://127.0.0.1:" + Port; } }
    public string Pem { get { return Path.Combine(Data, "dashboard.pem"); } }

    public void Start()
    {
        string dll = Path.Combine(Repo, "stubs", "dashboard", "bin", "Debug", "net10.0", "Dashboard.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --data \"{2}\" --token {3}", dll, Port, Data, Token))
            { UseShellExecute = false, RedirectStandardOutput = true });
        string line;
        do line = process.StandardOutput.ReadLine(); while (line != null && !line.StartsWith("Dashboard stand-in on"));
        if (line == null) throw new InvalidOperationException("the dashboard stand-in didn't start");
    }

    public void Stop()
    {
        if (process.HasExited) return;
        process.Kill();
        process.WaitForExit();
    }

    /// <summary>Gives the served addon another version.</summary>
    public void Serve(string addon, string version)
    {
        Sandbox.SetVersion(Path.Combine(Data, "addons", addon, addon + ".toc"), version);
    }

    public void Dispose() { Stop(); Directory.Delete(Data, true); }

    static string FindRepo(string folder)
    {
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }
}

/// <summary>A test's own APPDATA (config.json and the log) and copy of the sample WoW folder
/// (stubs/wow), with the settings pointed at a stand-in when one is given.</summary>
sealed class Sandbox : IDisposable
{
    public readonly string Root = NewFolder();
    public readonly string Wow;
    public readonly Settings Settings;
    readonly List<string> lines = new List<string>();

    public Sandbox(Stub stub = null)
    {
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "appdata"));
        // The program writes the WoW folder with backslashes, which Mono finds only from /.
        Directory.SetCurrentDirectory("/");
        Wow = Path.Combine(Root, "wow");
        Copy(Path.Combine(Stub.Repo, "stubs", "wow"), Wow);
        foreach (string file in Directory.GetFiles(Wow, "*", SearchOption.AllDirectories)) Age(file);
        Settings = new Settings();
        if (stub != null) Settings.Set(("url", stub.Url), ("cafile", stub.Pem), ("token", Stub.Token), ("wow_dir", Wow));
        Log.Line += Heard;
    }

    void Heard(string line) { lock (lines) lines.Add(line); }

    /// <summary>How many logged lines start with this text (after their time stamp).</summary>
    public int Said(string start)
    {
        lock (lines) return lines.Count(l => l.Substring(10).StartsWith(start, StringComparison.Ordinal));
    }

    public string SavedFile(string name) { return Path.Combine(Wow, "WTF", "Account", "SAMPLE", "SavedVariables", name); }

    public void Dispose() { Log.Line -= Heard; Directory.Delete(Root, true); }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "tellarex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Dates a saved file back, since SyncEngine leaves a file alone while WoW may still be writing it.</summary>
    public static void Age(string file) { File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-1)); }

    public static void SetVersion(string toc, string version)
    {
        File.WriteAllLines(toc, File.ReadAllLines(toc).Select(l => l.StartsWith("## Version:") ? "## Version: " + version : l));
    }

    public static void Copy(string from, string to)
    {
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }
}

static class Ui
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();

    /// <summary>Runs the action on the tests' one UI thread (Mono's WinForms marshals to the thread
    /// that first used it) and passes on what it throws.</summary>
    public static void Run(Action action)
    {
        if (thread == null)
        {
            thread = new Thread(() => { foreach (Action next in queue.GetConsumingEnumerable()) next(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        Exception failure = null;
        using (var done = new ManualResetEventSlim())
        {
            queue.Add(() => { try { action(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("the window didn't close");
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    static Thread thread;

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    public static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    /// <summary>Calls the action on the UI thread every 200 ms until it returns true.</summary>
    public static void Every(Func<bool> action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, __) => { if (action()) timer.Stop(); };
        timer.Start();
    }
}
