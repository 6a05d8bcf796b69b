// The stand-in for the player's dashboard, a server that can't be had here: a small HTTPS server
// on 127.0.0.1 that answers TellaRex's calls (src/Dashboard.cs, src/SyncEngine.cs,
// src/SettingsForm.cs) from its data folder and from what it has been sent since it started.
//   dotnet run --project stubs/dashboard -- --port 8443 --data DIR --token TOKEN   (DIR absolute:
//   dotnet run starts it in its project folder)
// DIR holds addons/<Name>/<Name>.toc (with a "## Version:" line) and the addon's files, and may
// hold a release, TellaRex.exe with its hex signature in TellaRex.exe.sig. On its first start it
// makes a self-signed certificate for 127.0.0.1, kept in DIR as dashboard.pfx and dashboard.pem.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;

// Serves the dashboard's calls from the data folder and from memory. Addon versions and zips are
// built on each call from the addons/<Name> folders, and the release and its signature are read
// from disk. Behind the bearer token sit the extra addon list, a price file, and the upload and
// TradeSkillMaster imports. Those imports are read as Lua with MoonSharp and kept only in State,
// so a restart forgets them. The certificate is made or loaded before Kestrel listens, and the
// ready line is printed only after StartAsync.
var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
int port = int.Parse(options.GetValueOrDefault("port", "8443"));
string data = Path.GetFullPath(options.GetValueOrDefault("data", "data"));
string token = options.TryGetValue("token", out var given) ? given : throw new ArgumentException("--token TOKEN is needed");
string addons = Path.Combine(data, "addons");
var addonName = new Regex("^[A-Za-z][A-Za-z0-9_]{0,31}$");
var state = new State();

Directory.CreateDirectory(addons);
string pfx = Path.Combine(data, "dashboard.pfx"), pem = Path.Combine(data, "dashboard.pem");
if (!File.Exists(pfx))
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
File.WriteAllText(pem, certificate.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

string release = Path.Combine(data, "TellaRex.exe");
var refused = Error(401, "a valid push token is needed");
// The calls that need the push token, sent as "Authorization: Bearer <token>".
var pushed = app.MapGroup("").AddEndpointFilter((call, next) => Authorized(call.HttpContext) ? next(call) : ValueTask.FromResult<object>(refused));

app.MapGet("/api/bribeno/version", () =>
{
    var core = Addon("BRIBENO");
    if (core == null) return Error(404, "there is no BRIBENO addon in " + addons);
    var info = new Dictionary<string, object> { ["version"] = core.Value.Version, ["zip"] = "/api/bribeno/addons/BRIBENO.zip", ["sha256"] = Sha256(core.Value.Zip) };
    if (File.Exists(release))
    {
        var sync = new Dictionary<string, object> { ["sha256"] = Sha256(File.ReadAllBytes(release)), ["url"] = "/api/bribeno/TellaRex.exe" };
        if (File.Exists(release + ".sig")) sync["signature"] = File.ReadAllText(release + ".sig").Trim();
        info["sync"] = sync;
    }
    return Results.Json(info);
});

app.MapGet("/api/bribeno/TellaRex.exe", () =>
    File.Exists(release) ? Results.File(File.ReadAllBytes(release), "application/octet-stream") : Error(404, "there is no release"));

pushed.MapGet("/api/bribeno/addons", () =>
{
    var list = new List<object>();
    foreach (string folder in Directory.GetDirectories(addons).Order(StringComparer.Ordinal))
    {
        string name = Path.GetFileName(folder);
        if (name == "BRIBENO" || Addon(name) is not { } addon) continue;
        list.Add(new { name, version = addon.Version, zip = "/api/bribeno/addons/" + name + ".zip", sha256 = Sha256(addon.Zip) });
    }
    return Results.Json(new { addons = list });
});

app.MapGet("/api/bribeno/addons/{name}.zip", (HttpContext http, string name) =>
{
    if (name != "BRIBENO" && !Authorized(http)) return refused;
    return Addon(name) is { } addon ? Results.File(addon.Zip, "application/zip") : Error(404, "there is no addon " + name);
});

pushed.MapGet("/api/bribeno/prices", () =>
{
    var text = new StringBuilder("-- BRIBENO prices: the mean auction sale price of each item, in copper\nBRIBENO_PRICE_DATA = {\n");
    lock (state)
        foreach (var item in state.Sales.GroupBy(s => s.Item).OrderBy(g => g.Key, StringComparer.Ordinal))
            text.Append("[\"" + item.Key + "\"] = " + item.Sum(s => s.Price * s.Quantity) / item.Sum(s => s.Quantity) + ",\n");
    return Results.Text(text.Append("}\n").ToString(), "text/plain; charset=utf-8");
});

pushed.MapPost("/api/bribeno/upload", async (HttpContext http) =>
{
    Table saved;
    try
    {
        var script = new Script(CoreModules.None);
        script.DoString(await new StreamReader(http.Request.Body).ReadToEndAsync());
        saved = script.Globals.Get("BRIBENO_DB").Table ?? throw new ScriptRuntimeException("it has no BRIBENO_DB table");
    }
    catch (InterpreterException e) { return Error(400, "that isn't a BRIBENO saved file: " + e.DecoratedMessage); }
    var characters = new List<object>();
    int added = 0;
    lock (state)
    {
        foreach (var character in saved.Get("characters").Table?.Pairs ?? [])
        {
            string name = character.Key.CastToString();
            var known = state.Characters.TryGetValue(name, out var had) ? had : state.Characters[name] = new Dictionary<string, string>();
            var updated = new List<string>();
            foreach (var section in character.Value.Table?.Pairs ?? [])
            {
                string key = section.Key.CastToString(), value = Canonical(section.Value);
                if (known.GetValueOrDefault(key) != value) updated.Add(key);
                known[key] = value;
            }
            updated.Sort(StringComparer.Ordinal);
            characters.Add(new { character = name, updated });
        }
        foreach (var record in saved.Get("ledger").Table?.Values ?? [])
            if (state.Ledger.Add(Canonical(record))) added++;
    }
    return Results.Json(new { characters, ledger = new { added } });
});

pushed.MapPost("/api/my-auctions/import", async (HttpContext http) =>
{
    // Each line is a Lua table field, ["r@Realm@internalData@csvSales"] = "csv", so Lua reads them.
    var lines = (await new StreamReader(http.Request.Body).ReadToEndAsync()).Split('\n').Where(l => l.Trim().Length > 0);
    Table fields;
    try { fields = new Script(CoreModules.None).DoString("return {" + string.Join(",\n", lines) + "}").Table; }
    catch (InterpreterException e) { return Error(400, "those aren't TradeSkillMaster accounting lines: " + e.DecoratedMessage); }
    int records = 0, added = 0, sales = 0;
    lock (state)
        foreach (var field in fields.Pairs)
        {
            string key = field.Key.CastToString();
            var rows = (field.Value.CastToString() ?? "").Split('\n').Where(r => r.Length > 0).ToList();
            if (rows.Count == 0) continue;
            var header = rows[0].Split(',');
            foreach (string row in rows.Skip(1))
            {
                records++;
                if (!state.Tsm.Add(key + "\n" + row)) continue;
                added++;
                var cells = header.Zip(row.Split(',')).ToDictionary(c => c.First, c => c.Second);
                if (!key.EndsWith("@csvSales") || cells.GetValueOrDefault("source") != "Auction") continue;
                sales++;
                long quantity = long.Parse(cells["quantity"]);
                if (quantity > 0) state.Sales.Add((cells["itemString"], quantity, long.Parse(cells["price"])));
            }
        }
    return Results.Json(new { records, added, auction_sales = sales });
});

app.MapFallback(() => Error(404, "there is nothing here"));

await app.StartAsync();
Console.WriteLine("Dashboard stand-in on https://127.0.0.1:" + port + "/ (certificate: " + pem + ")");
await app.WaitForShutdownAsync();

bool Authorized(HttpContext http) => http.Request.Headers.Authorization == "Bearer " + token;

IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

// A Lua value as text with table keys in order, so equal values give equal text.
static string Canonical(DynValue value) => value.Type == DataType.Table
    ? "{" + string.Join(",", value.Table.Pairs.Select(p => Canonical(p.Key) + "=" + Canonical(p.Value)).Order(StringComparer.Ordinal)) + "}"
    : value.Type + ":" + value.CastToString();

// An addon folder zipped as Name/<file> for each of its files, with fixed times so its bytes
// (and so its sha256) stay the same between the version call and the download.
(string Version, byte[] Zip)? Addon(string name)
{
    string folder = Path.Combine(addons, name), toc = Path.Combine(folder, name + ".toc");
    if (!addonName.IsMatch(name) || !File.Exists(toc)) return null;
    string version = File.ReadLines(toc).FirstOrDefault(l => l.StartsWith("## Version:"))?.Substring(11).Trim();
    if (version == null) return null;
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        foreach (string file in Directory.GetFiles(folder).Order(StringComparer.Ordinal))
        {
            var entry = archive.CreateEntry(name + "/" + Path.GetFileName(file));
            entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(File.ReadAllBytes(file));
        }
    return (version, zip.ToArray());
}

sealed class State
{
    public readonly Dictionary<string, Dictionary<string, string>> Characters = new();
    public readonly HashSet<string> Ledger = new(), Tsm = new();
    public readonly List<(string Item, long Quantity, long Price)> Sales = new();
}
