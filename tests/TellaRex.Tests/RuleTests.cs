using System.IO;
using System.IO.Compression;
using TellaRex;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void VersionsCompareNumericallyPerPart()
    {
        // Parts compare as numbers, so 10 beats 9 although "10" sorts before "9" as text.
        Assert.True(Wow.CompareVersions("1.4.10", "1.4.9") > 0);
        // A missing part counts as 0, so 1.4 equals 1.4.0.
        Assert.Equal(0, Wow.CompareVersions("1.4", "1.4.0"));
        // Letters after a part's digits are expected to be ignored here.
        Assert.Equal(0, Wow.CompareVersions("1.4b", "1.4"));
        // A null version sorts below any real one.
        Assert.True(Wow.CompareVersions(null, "0.1") < 0);
    }

    [Fact]
    public void DashboardRefusesACertificateThatIsNotThePinnedOne()
    {
        using (var stub = new Stub())
        {
            byte[] der = Certificates.ReadPem(File.ReadAllText(stub.Pem));
            // Flipping one bit of the decoded certificate gives a pin that no longer matches the
            // served one.
            der[der.Length - 1] ^= 1;
            string other = Path.Combine(stub.Data, "other.pem");
            File.WriteAllText(other, Certificates.ToPem(der));
            var refused = Assert.Throws<IOException>(() => new Dashboard(stub.Url, other).Json("/api/bribeno/version"));
            Assert.StartsWith("the dashboard's certificate isn't the trusted one", refused.Message);
            // The real PEM still works, so the refusal above came from the pin and not from the
            // connection.
            Assert.Equal("1.0.0", new Dashboard(stub.Url, stub.Pem).Json("/api/bribeno/version")["version"]);
        }
    }

    [Fact]
    public void DashboardErrorsCarryTheJsonErrorAndAMissingAddonListIsNone()
    {
        using (var stub = new Stub())
        using (var box = new Sandbox(stub))
        {
            var error = Assert.Throws<DashboardError>(() => new Dashboard(stub.Url, stub.Pem).Json("/api/bribeno/addons"));
            Assert.Equal(401, error.Status);
            // The message is the status, a colon and the JSON error text.
            Assert.Equal("401: a valid push token is needed", error.Message);
            // Under this address the stand-in answers 404, as a dashboard without the addon list does.
            box.Settings.Set(("url", stub.Url + "/older"));
            // An empty list is expected, not an exception, when the list call gets a 404.
            Assert.Empty(new SyncEngine(box.Settings).UpdateExtraAddons(false));
        }
    }

    [Fact]
    public void Ed25519VerifiesTheRfc8032VectorsAndRefusesAnAlteredByte()
    {
        // Each row is a public key, a message and a signature in hex, and the first message is
        // empty.
        var vectors = new[]
        {
            new[] { "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", "", "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b" },
            new[] { "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72", "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00" },
            new[] { "fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025", "af82", "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a" },
        };
        foreach (var v in vectors)
            Assert.True(Ed25519.Verify(Ed25519.FromHex(v[0]), Ed25519.FromHex(v[1]), Ed25519.FromHex(v[2])));
        byte[] key = Ed25519.FromHex(vectors[2][0]), message = Ed25519.FromHex(vectors[2][1]), signature = Ed25519.FromHex(vectors[2][2]);
        // One bit of the second message byte is flipped, so af82 becomes af83 and the signature
        // must fail.
        message[1] ^= 1;
        Assert.False(Ed25519.Verify(key, message, signature));
    }

    [Fact]
    public void AddonInstallRefusesFilesOutsideItsFolder()
    {
        using (var box = new Sandbox())
        {
            // An entry with .. and an entry under another folder both leave the addon's folder, so
            // each zip is refused whole.
            Assert.Throws<InvalidDataException>(() => Wow.InstallAddon(Zip("BRIBENO/BRIBENO.toc", "BRIBENO/../evil.lua"), box.Wow));
            Assert.Throws<InvalidDataException>(() => Wow.InstallAddon(Zip("BRIBENO/BRIBENO.toc", "Other/evil.lua"), box.Wow));
            Assert.Throws<InvalidDataException>(() => Wow.InstallAddon(Zip("../x.toc"), box.Wow, ".."));
            // None of the refused zips may have created the addon folder.
            Assert.False(Directory.Exists(Wow.AddonFolder(box.Wow)));
            // A zip with only the .toc installs and returns a count of 1.
            Assert.Equal(1, Wow.InstallAddon(Zip("BRIBENO/BRIBENO.toc"), box.Wow));
        }
    }

    [Fact]
    public void AccountingTextKeepsOnlyTheAccountingRecords()
    {
        // The verbatim strings double their quotes, so the value holds escaped quotes as
        // TradeSkillMaster writes them.
        string sales = @"[""r@Silvermoon@internalData@csvSales""] = ""itemString,price\ni:1,\""5\""""";
        string expired = @"[""r@Silvermoon@internalData@csvExpired""] = ""itemString""";
        string saved = "TradeSkillMasterDB = {\n\t" + sales + ",\n\t[\"r@Silvermoon@internalData@saleHints\"] = \"x\",\n\t"
            + "[\"s@Aldric - Silvermoon@internalData@money\"] = 5,\n\t" + expired + ",\n}\n";
        // Only the csvSales and csvExpired fields are kept, each on its own line; saleHints and
        // the money field are dropped.
        Assert.Equal(sales + "\n" + expired + "\n", Wow.AccountingText(saved));
        // With no fields, the text is a single newline.
        Assert.Equal("\n", Wow.AccountingText("TradeSkillMasterDB = {}"));
    }

    [Fact]
    public void SettingsUnsealTokensAndTakeOnlyRealBooleansAsFlags()
    {
        Assert.Equal("push token", Settings.Unseal(Settings.Seal("push token")));
        // For "a:b:c" the test expects only the text before the first colon to be dropped.
        Assert.Equal("b:c", Settings.Unseal("a:b:c"));
        Assert.Equal("plain", Settings.Unseal("plain"));
        using (var box = new Sandbox())
        {
            string file = Path.Combine(box.Root, "config.json");
            File.WriteAllText(file, "{\"on\": false, \"text\": \"false\"}");
            var settings = new Settings(file);
            Assert.False(settings.Flag("on"));
            // The string "false" is not a JSON boolean, so the default of true applies, as it does
            // for a missing key.
            Assert.True(settings.Flag("text"));
            Assert.True(settings.Flag("missing"));
        }
    }

    static byte[] Zip(params string[] names)
    {
        var bytes = new MemoryStream();
        // leaveOpen is true so the stream can be read after the archive is disposed, which is when
        // its central directory is written.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            foreach (string name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("-- " + name);
        return bytes.ToArray();
    }
}
