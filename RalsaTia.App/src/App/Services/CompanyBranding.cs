using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Neo.Ui;
using RalsaTia.Core.Branding;

namespace RalsaTia.App.Services;

/// <summary>
/// Das Firmenthema dieser Kopie. Es gibt genau zwei Fälle: die für eine Firma gebaute Version, mit dem Theme in
/// der Anlage und aktivierten Schaltflächen, und die einfache Version, ohne Theme und ohne Firmenschaltflächen.
///
/// Eine Aktualisierung darf keinen Firmenbezug erstellen und kein Theme
/// einer anderen Firma oder eine ältere Version einspielen.
/// </summary>
public static class CompanyBranding
{
    private const string CacheFile = "theme.zip";

    public static CompanyThemeData? Theme { get; private set; }
    public static string CompanyId { get; private set; } = "";
    public static string Feed { get; private set; } = "";

    /// <summary>Diese Kopie hat einen Firmenbezug.</summary>
    public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);
    public static string CompanyName => Theme?.CompanyName is { Length: > 0 } n ? n : "";

    /// <summary>Adresse für Programmupdates der Firmen-Ausgabe; ohne Firmenbezug <c>null</c>.</summary>
    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>
    /// A missing assembly, attribute or value yields an empty string. Values are trimmed.
    /// </summary>
    internal static string ReadMetadata(Assembly? assembly, string key)
        => assembly?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == key)?.Value?.Trim() ?? "";

    /// <summary>Prüft am Programmstart die mitgelieferten Daten und den zuvor geladenen Firmen-Cache.</summary>
    public static void Initialize()
    {
        try
        {
            // Die Firmenkennung kann am Startprogramm oder an der Plattform-Assembly hängen.
            var entry = new[] { Assembly.GetEntryAssembly(), Platform.Current.GetType().Assembly }
                            .FirstOrDefault(a => ReadMetadata(a, "NeoCompanyId").Length > 0)
                        ?? Assembly.GetEntryAssembly();
            string Meta(string key) => ReadMetadata(entry, key);
            CompanyId = Meta("NeoCompanyId");
            Feed = Meta("NeoCompanyFeed");

            byte[]? bundled = null;
            // The embedded theme is only read when the id comes from assembly metadata. The
            // "company" folder is consulted only when the metadata has no id.
            if (CompanyId.Length > 0)
            {
                using var s = entry?.GetManifestResourceStream("NeoCompanyTheme.zip");
                if (s != null)
                {
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    bundled = ms.ToArray();
                }
            }
            else
            {
                // Ordner neben dem Programm.
                var dir = Path.Combine(AppContext.BaseDirectory, "company");
                var schein = Path.Combine(dir, "company.json");
                if (File.Exists(schein))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(schein));
                    // Missing "id" or "feed" properties stay empty, which makes IsCompanyBuild
                    // false.
                    CompanyId = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
                    Feed = doc.RootElement.TryGetProperty("feed", out var f) ? f.GetString() ?? "" : "";
                    var cached = Path.Combine(dir, CacheFile);
                    if (File.Exists(cached)) bundled = File.ReadAllBytes(cached);
                }
            }
            // Without a company build no theme is loaded, even if a cache file exists.
            if (!IsCompanyBuild) return;
            var packed = bundled is { } bytes ? ReadPack(bytes) : null;
            // Mitgeliefertes und Heruntergeladenes: es gewinnt die jüngere gültige Version mit der richtigen Kennung.
            Theme = new CompanyThemeData?[] { ReadCache(), packed }
                .OfType<CompanyThemeData>().Where(t => t.CompanyId == CompanyId)
                .MaxBy(t => t.Version);
        }
        catch { /* weiter ohne Firmenthema */ }
    }

    /// <summary>Das Firmenthema als Palette.</summary>
    public static Palette? CompanyPalette()
    {
        var theme = Theme;
        // Without a theme or without colours there is no company palette.
        if (theme == null || theme.Colors.Count == 0) return null;
        // Colours are read as 0xRRGGBB with full opacity and the top byte ignored. For example,
        // 0x336699 gives R 0x33, G 0x66, B 0x99. Missing keys fall back to Neon.
        Avalonia.Media.Color C(string key, Avalonia.Media.Color fallback)
            => theme.Colors.TryGetValue(key, out var v)
                ? Avalonia.Media.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : fallback;
        var neon = Palette.Neon;
        return new Palette
        {
            Name = "Firma",
            Bg0 = C("Bg0Color", neon.Bg0), Bg1 = C("Bg1Color", neon.Bg1),
            Bg2 = C("Bg2Color", neon.Bg2), Bg3 = C("Bg3Color", neon.Bg3),
            Line = C("LineColor", neon.Line), LineBright = C("LineBrightColor", neon.LineBright),
            Text = C("TextColor", neon.Text), TextDim = C("TextDimColor", neon.TextDim), TextMute = C("TextMuteColor", neon.TextMute),
            Accent = C("AccentColor", neon.Accent), Accent2 = C("Accent2Color", neon.Accent2), Accent3 = C("Accent3Color", neon.Accent3),
            Success = neon.Success, Warning = neon.Warning, Danger = neon.Danger, Glow = true,
        };
    }

    /// <summary>
    /// Prüft die Firmen-Seite. Liefert die Version eines neueren, zur Firma gehörenden Themes und legt es im Cache ab; sonst <c>null</c>.
    /// Alle Fehler sind hier stumm.
    /// </summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Only the first word of DisplayVersion goes into the header.
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "RalsaTia/" + UpdateService.DisplayVersion.Split(' ')[0] + " (Firmen-Edition)");

            var feed = CompanyTheme.ParseFeed(await http.GetStringAsync(Feed + "theme/theme.json", ct));
            // Only a strictly higher version is fetched. Without a theme, any version above 0
            // counts as newer.
            if (feed == null || feed.Version <= (Theme?.Version ?? 0)) return null;

            var bytes = await http.GetByteArrayAsync(feed.PackUrl, ct);
            // Length and SHA-256 must both match the feed. The comparison ignores case because
            // ToHexString yields upper-case hex.
            if (bytes.Length != feed.Size ||
                !Convert.ToHexString(SHA256.HashData(bytes)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            var data = ReadPack(bytes);
            // The pack's own version and id must match as well, so a feed cannot install another
            // company's theme or a different version.
            if (data == null || data.Version != feed.Version || data.CompanyId != CompanyId) return null;

            Directory.CreateDirectory(Platform.Current.DataDirectory);
            var path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            // Writing to .tmp and then moving means ReadCache never sees a half-written file.
            // Theme itself is only replaced by Initialize.
            await File.WriteAllBytesAsync(path + ".tmp", bytes, ct);
            File.Move(path + ".tmp", path, overwrite: true);
            return feed.Version;
        }
        catch { return null; }
    }

    // ---------------- intern ----------------

    private static CompanyThemeData? ReadCache()
    {
        try
        {
            var path = Path.Combine(Platform.Current.DataDirectory, CacheFile);
            return File.Exists(path) ? ReadPack(File.ReadAllBytes(path)) : null;
        }
        catch { return null; }
    }

    /// <summary>Öffnet ein Firmenpaket; zu groß oder ungültig: <c>null</c>.</summary>
    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Limits are 40 MiB for the archive and 1 MiB for theme.json, checked before anything is
        // read.
        if (data.Length > CompanyTheme.MaxPackSize) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var themeEntry = zip.GetEntry("theme.json");
            if (themeEntry == null || themeEntry.Length > 1024L * 1024) return null;
            using var reader = new StreamReader(themeEntry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch { return null; }
    }
}
