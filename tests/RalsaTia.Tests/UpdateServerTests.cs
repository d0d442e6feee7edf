/*
 * Runs the update client against a local HTTPS server started from a shell script, with a
 * company.json pointing its feed at that server and a platform whose data and cache folders sit in
 * a temporary directory. UpdateStandIn is one fixture shared by the UpdateServer collection, whose
 * tests write files under Root and pass the resulting URLs to CompanyBranding and UpdateService.
 * They share the served folder, the process-wide Platform.Current and the CompanyBranding state,
 * so the collection does not run in parallel with other collections. Dispose kills the server and
 * puts the earlier platform back.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RalsaTia.App.Services;
using RalsaTia.Core.Updates;
using Xunit;

namespace RalsaTia.Tests;

/// <summary>Starts stubs/update-server/serve.sh on a free port over a temp folder; the company
/// folder beside the test program points CompanyBranding at it.</summary>
public sealed class UpdateStandIn : IDisposable
{
    readonly string _temp = Directory.CreateTempSubdirectory("ralsatia-feed").FullName;
    public readonly string Root;
    public readonly string Url;
    readonly Process _server;
    readonly string _company = Path.Combine(AppContext.BaseDirectory, "company");
    readonly IPlatform _platform = Platform.Current;

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    public UpdateStandIn()
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped again so the
        // script can bind that port itself.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The trailing slash lets Put and the tests append relative paths directly.
        Url = $"https://127.0.0.1:{port}/";
        Root = Directory.CreateDirectory(Path.Combine(_temp, "www")).FullName;
        string state = Path.Combine(_temp, "state");
        // .NET reads the trust store through OpenSSL's getenv, once, at the first TLS connection.
        setenv("SSL_CERT_FILE", Path.Combine(state, "cert.pem"), 1);
        // The script gets the web root, the port and the state folder, which is where
        // SSL_CERT_FILE looks for cert.pem.
        _server = Process.Start("bash", [Script(), Root, port.ToString(), state]);
        // Polls every 100 ms until a TCP connect succeeds. At i == 100 the filter no longer
        // matches, so the SocketException escapes after 101 tries (about ten seconds) and the
        // fixture fails.
        for (int i = 0; ; i++)
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        Directory.CreateDirectory(Path.Combine(Root, "download"));
        Directory.CreateDirectory(Path.Combine(Root, "theme"));
        Directory.CreateDirectory(_company);
        // The company id acme is the one the tests' valid packs must carry.
        File.WriteAllText(Path.Combine(_company, "company.json"), $$"""{"id": "acme", "feed": "{{Url}}"}""");
        // The platform is replaced before Initialize, so that call and every test run against the
        // temporary config and cache folders.
        Platform.Current = new TempPlatform(_temp);
        CompanyBranding.Initialize();
    }

    /// <summary>
    /// CallerFilePath gives this source file's compile-time path, so the script is found in the
    /// source tree, two levels up, not next to the build output.
    /// </summary>
    static string Script([CallerFilePath] string me = "") => Path.Combine(Path.GetDirectoryName(me)!, "../../stubs/update-server/serve.sh");

    public void Dispose()
    {
        _server.Kill();
        // Without the cached pack and then without company.json, the next start has no company theme.
        File.Delete(Path.Combine(Platform.Current.DataDirectory, "theme.zip"));
        CompanyBranding.Initialize();
        Directory.Delete(_company, true);
        CompanyBranding.Initialize();
        // The platform is restored only after both Initialize calls, so they still look in the
        // temporary folders; the folder itself is deleted last.
        Platform.Current = _platform;
        Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Keeps DesktopPlatform's behaviour but puts data under config and cache under cache in the
    /// given directory.
    /// </summary>
    sealed class TempPlatform(string dir) : DesktopPlatform
    {
        public override string DataDirectory => Path.Combine(dir, "config");
        public override string CacheDirectory => Path.Combine(dir, "cache");
    }
}

[CollectionDefinition("UpdateServer", DisableParallelization = true)]
public sealed class UpdateServerCollection : ICollectionFixture<UpdateStandIn>;

[Collection("UpdateServer")]
public sealed class UpdateServerTests(UpdateStandIn server)
{
    /// <summary>
    /// The path must use forward slashes and its folder must exist; only download and theme are
    /// created by the fixture.
    /// </summary>
    string Put(string path, byte[] data)
    {
        File.WriteAllBytes(Path.Combine(server.Root, path), data);
        return server.Url + path;
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed, which writes the
    /// zip's central directory; ToArray must therefore come after both using blocks.
    /// </summary>
    static byte[] Pack(int version, string company, string accent)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("theme.json").Open()))
            w.Write($$$"""{"schema": 1, "version": {{{version}}}, "company": {"id": "{{{company}}}", "name": "Acme"}, "colors": {"AccentColor": "{{{accent}}}"}}""");
        return ms.ToArray();
    }

    /// <summary>
    /// Hashing hashOf instead of pack lets a test announce a hash that does not match the served
    /// pack; size is always the real pack length.
    /// </summary>
    void Feed(int version, byte[] pack, byte[] hashOf)
    {
        string url = Put($"theme/pack{version}.zip", pack);
        Put("theme/theme.json", System.Text.Encoding.UTF8.GetBytes(
            $$"""{"version": {{version}}, "pack": "{{url}}", "sha256": "{{Convert.ToHexString(SHA256.HashData(hashOf))}}", "size": {{pack.Length}}}"""));
    }

    [Fact]
    public async Task NewerCompanyThemeIsTakenAndShownAtNextStart_ForeignOrAlteredPackRefused()
    {
        var pack = Pack(2, "acme", "#123456");
        Feed(2, pack, pack);
        Assert.Equal(2, await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        CompanyBranding.Initialize();
        Assert.Equal(Avalonia.Media.Color.Parse("#123456"), CompanyBranding.CompanyPalette()!.Accent);

        // A pack naming another company, even with a correct hash, is refused.
        var foreign = Pack(3, "other", "#FF0000");
        Feed(3, foreign, foreign);
        Assert.Null(await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        // The announced hash is that of the version 2 pack, so the altered bytes fail the check.
        var altered = Pack(3, "acme", "#FF0000");
        Feed(3, altered, pack);
        Assert.Null(await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        CompanyBranding.Initialize();
        Assert.Equal(2, CompanyBranding.Theme!.Version);
    }

    [Fact]
    public async Task ManifestWithForeignSignatureIsRefused()
    {
        // The signature is 70 random bytes, so it cannot verify the manifest.
        Put("download/latest.json", System.Text.Encoding.UTF8.GetBytes($$"""
            {"programs": {"RalsaTia-Linux": {"version": "99.0", "files": {"deb": {"url": "{{server.Url}}download/x.deb", "sha256": "{{new string('a', 64)}}"} } } } }
            """));
        Put("download/latest.json.sig", System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(RandomNumberGenerator.GetBytes(70))));
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(true, TestContext.Current.CancellationToken));
        Assert.Contains("Signatur", ex.Message);
        // With false, the same bad signature yields null instead of an exception.
        Assert.Null(await UpdateService.CheckAsync(false, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task DownloadKeptWhenHashMatches_DeletedWhenNot()
    {
        var data = RandomNumberGenerator.GetBytes(200_000);
        string url = Put("download/RalsaTia.deb", data);
        UpdateOffer Offer(string sha) => new("99.0", "", "99.0", url, sha, data.Length, null);

        string file = await UpdateService.DownloadAsync(Offer(Convert.ToHexString(SHA256.HashData(data))), null, TestContext.Current.CancellationToken);
        Assert.Equal(data, File.ReadAllBytes(file));

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(Offer(new string('0', 64)), null, TestContext.Current.CancellationToken));
        // The folder is empty, so the earlier correct download is gone along with the failed one.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }
}
