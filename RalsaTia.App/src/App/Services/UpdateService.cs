/*
 * Checks for, downloads and verifies application updates. CheckAsync fetches the manifest through
 * ManifestSignature and lets UpdateCheck compare it with this build's informational version for
 * the platform's entry and file kind. DownloadAsync fetches the offered file into the cache's
 * updates folder, reports progress, and keeps it only when its SHA-256 matches the offer. One
 * shared HttpClient with a ten-minute timeout and a user agent of platform entry plus version
 * serves both calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalsaTia.Core.Updates;

namespace RalsaTia.App.Services;

public static class UpdateService
{
    /// <summary>Download-Seite.</summary>
    public const string DownloadPage = "https://portal.example/download/";

    /// <summary>Version aus dem AssemblyInformationalVersion-Attribut.</summary>
    public static string InformationalVersion =>
        typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    public static string DisplayVersion
    {
        get
        {
            var parts = UpdateCheck.SplitInformational(InformationalVersion);
            // A commit of at least seven characters is appended shortened to seven: version 1.2.0
            // with commit abcdef123 shows "1.2.0 (abcdef1)". A shorter or absent commit shows the
            // version alone.
            return parts.Commit.Length >= 7 ? parts.Version + " (" + parts.Commit.Substring(0, 7) + ")" : parts.Version;
        }
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Gives, for example, "RalsaTia-Linux/1.2.0" on the desktop. It is read once when the
        // shared client is built, so it reflects Platform.Current at that time.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            Platform.Current.UpdateEntry + "/" + UpdateCheck.SplitInformational(InformationalVersion).Version);
        return http;
    }

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Prüft, ob es eine neuere Version gibt. Ohne <paramref name="throwOnError"/> heißen Fehler "keine Meldung".</summary>
    public static async Task<UpdateOffer?> CheckAsync(bool throwOnError, CancellationToken ct = default)
    {
        try
        {
            // The branding's update address is used when set, otherwise the built-in manifest
            // address.
            string manifest = await ManifestSignature.FetchVerifiedAsync(
                Http, CompanyBranding.UpdateUrl ?? "https://portal.example/download/latest.json", ct);
            return UpdateCheck.Evaluate(manifest, InformationalVersion, Platform.Current.UpdateEntry, Platform.Current.UpdateFileKey);
        }
        catch when (!throwOnError)
        {
            return null;
        }
    }

    /// <summary>Lädt eine Datei in den Cache, macht die alten weg, prüft die Prüfsumme. Liefert den Dateipfad.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct = default)
    {
        // Every file in the updates folder is deleted first, including a leftover .part; files
        // that cannot be deleted are skipped.
        string updates = Path.Combine(Platform.Current.CacheDirectory, "updates");
        Directory.CreateDirectory(updates);

        // Alte Downloads entfernen.
        foreach (string old in Directory.GetFiles(updates))
            try { File.Delete(old); } catch { /* gesperrt – beim nächsten Lauf versuchen */ }

        // The file name comes from the URL path; a path ending in a slash gives an empty name and
        // falls back to "update." plus the platform's file key.
        string name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(name))
            name = "update." + Platform.Current.UpdateFileKey;
        string target = Path.Combine(updates, name);
        string part = target + ".part";

        // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
        using (HttpResponseMessage response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // Content-Length is preferred over the offer's size. Progress is reported only when
            // the total is positive and is capped at 1; for example, 40,960 of 81,920 bytes
            // reports 0.5.
            long total = response.Content.Headers.ContentLength ?? offer.Size;
            using (Stream src = await response.Content.ReadAsStreamAsync(ct))
            using (FileStream dst = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0)
                        progress?.Report(Math.Min(1.0, (double)done / total));
                }
            }
        }

        string sha;
        using (FileStream src = File.OpenRead(part))
        {
            // The hash is taken from the finished .part file after the download stream is closed.
            byte[] hash = await SHA256.HashDataAsync(src, ct);
            sha = Convert.ToHexString(hash).ToLowerInvariant();
        }
        // On a mismatch the .part file is deleted and an exception is thrown, so only a file with
        // a matching checksum ever gets the final name.
        if (!string.Equals(sha, offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException("Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). Bitte später erneut versuchen.");
        }

        File.Move(part, target, overwrite: true);
        return target;
    }
}
