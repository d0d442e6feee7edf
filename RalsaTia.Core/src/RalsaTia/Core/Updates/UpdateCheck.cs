/*
 * Decides from an already loaded update manifest whether a newer build of a program should be
 * offered, without any network or UI work. Evaluate first looks up the program entry under its
 * name and then under the legacy name. It reads the version, the commit and the file entry for a
 * file key. It rejects the entry unless the hash has 64 characters and the URL is absolute https.
 * Only then does it compare against the local informational version, split by SplitInformational
 * and ordered by CompareVersions.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace RalsaTia.Core.Updates;

/// <summary>Bei einem <see cref="UpdateCheck.Evaluate"/>-Treffer verfügbares Online-Update.</summary>
public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);

/// <summary>Reine Update-Entscheidung anhand eines geladenen latest.json-Inhalts (ohne Netzwerk und Oberfläche).</summary>
public static class UpdateCheck
{
    public const string DefaultUrl = "https://updates.example/download/latest.json";
    public const string ProgramName = "RalsaTia";
    /// <summary>
    /// LegacyEntry swaps the ProgramName prefix for this one, so manifests that still list the
    /// program under the older name are still found.
    /// </summary>
    public const string LegacyProgramName = "NeoWrite";

    /// <summary>Evaluiert einen geladenen latest.json-Inhalt: liefert den RalsaTia-Eintrag, wenn er neuer als
    /// <paramref name="localInformationalVersion"/> ist oder bei gleicher Version einen anderen Commit hat
    /// (sonst null = kein Update).</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
        => Evaluate(latestJson, localInformationalVersion, ProgramName, "exe");

    /// <summary>Fassung mit frei wählbarem Programmnamen und Datei-Schlüssel im Manifest.</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion,
                                        string programName, string fileKey)
    {
        using JsonDocument document = JsonDocument.Parse(latestJson);
        // Malformed JSON makes JsonDocument.Parse above throw rather than return null, so callers
        // handle that case. The legacy name is tried only when no entry exists under the current
        // name.
        var program = FindProgram(document.RootElement, programName)
            ?? FindProgram(document.RootElement, LegacyEntry(programName));
        if (program is not { } root)
        {
            return null;
        }
        // Str yields an empty string for a missing or non-string value, so a numeric "version"
        // counts as missing and ends the check below.
        string manifestVersion = Str(root, "version");
        string commit = Str(root, "commit");
        if (manifestVersion.Length == 0
            || !root.TryGetProperty("files", out JsonElement files)
            || !files.TryGetProperty(fileKey, out JsonElement exe))
        {
            return null;
        }
        // The hash is lower-cased, and only its length is checked here; 64 is the hex length of a
        // SHA-256 digest.
        string sha = Str(exe, "sha256").ToLowerInvariant();
        // archive_url takes precedence over url; the plain url is read only when archive_url is
        // missing or empty.
        string exeUrl = Str(exe, "archive_url");
        if (exeUrl.Length == 0)
        {
            exeUrl = Str(exe, "url");
        }
        // A relative or non-https URL rejects the whole entry instead of falling back to the other
        // URL field.
        if (sha.Length != 64 || !Uri.TryCreate(exeUrl, UriKind.Absolute, out Uri? exeUri)
            || exeUri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        (string localVersion, string localCommit) = SplitInformational(localInformationalVersion);
        int versionCompare = CompareVersions(manifestVersion, localVersion);
        // Commits match when either is a case-insensitive prefix of the other, so a short local
        // hash "abc1234" matches a manifest "abc1234ef". If either commit is empty, they never
        // count as different, so an equal version then yields no offer.
        bool commitDiffers = localCommit.Length > 0 && commit.Length > 0
            && !commit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)
            && !localCommit.StartsWith(commit, StringComparison.OrdinalIgnoreCase);
        // Example: manifest 1.3.0 against local 1.2.9 gives versionCompare > 0 and an offer.
        // Manifest 1.2.0 with commit "abc1234ef" against local "1.2.0+0f0f0f0" gives 0 with
        // differing commits, and also an offer. An older manifest version never does.
        if (versionCompare < 0 || (versionCompare == 0 && !commitDiffers))
        {
            return null;
        }
        // size falls back to 0 when it is absent, not a number, or does not fit a long. built_at
        // becomes null when it is absent or unparsable.
        long size = exe.TryGetProperty("size", out JsonElement sizeEl) && sizeEl.ValueKind == JsonValueKind.Number && sizeEl.TryGetInt64(out long s) ? s : 0;
        DateTimeOffset? builtAt = DateTimeOffset.TryParse(Str(root, "built_at"), out DateTimeOffset parsed)
            ? parsed
            : null;
        // Bei gleicher Version den Commit im Label zeigen
        string label = Str(root, "version_label");
        // version_label is used as given for a newer version; at equal version it is replaced
        // below.
        if (label.Length == 0)
        {
            label = manifestVersion;
        }
        // Example: manifest commit "abc1234.2" and local "abc1234.1" differ as commits but share
        // source commit "abc1234", giving "1.2.0 (abc1234, neue Icons)". A different source commit
        // gives "1.2.0 (abc1234)". The length check keeps commit[..7] in range.
        if (versionCompare == 0 && commit.Length >= 7)
        {
            string? sourceCommit = SourceCommit(commit);
            label = sourceCommit is { Length: >= 7 }
                   && string.Equals(sourceCommit, SourceCommit(localCommit), StringComparison.OrdinalIgnoreCase)
                ? manifestVersion + " (" + commit[..7] + ", neue Icons)"
                : manifestVersion + " (" + commit[..7] + ")";
        }
        // All values are copied out as strings and numbers before the JsonDocument is disposed,
        // because JsonElements are only valid while their document lives.
        return new UpdateOffer(manifestVersion, commit, label, exeUrl, sha, size, builtAt);
    }

    /// <summary>Rückgriff auf den alten Programmnamen: aus "RalsaTia…" wird "NeoWrite…".</summary>
    private static string LegacyEntry(string programName)
    {
        // Names that do not start with ProgramName come back unchanged, so the second lookup
        // repeats the first. "RalsaTiaBeta" becomes "NeoWriteBeta".
        if (!programName.StartsWith(ProgramName, StringComparison.OrdinalIgnoreCase))
        {
            return programName;
        }
        return LegacyProgramName + programName[ProgramName.Length..];
    }

    /// <summary>Findet den Programm-Eintrag — programs ist ein Name→Objekt-MAP
    /// ({"RalsaTia": {...}}); Fallback für Array-Form ([{"name": ...}, ...]).</summary>
    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        // A non-object root or a missing "programs" property means no entry.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("programs", out JsonElement programs))
        {
            return null;
        }
        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in programs.EnumerateArray())
            {
                // Array entries match on "name" ignoring case, and the first match wins. The map
                // form below uses TryGetProperty, which matches the property name exactly.
                if (string.Equals(Str(item, "name"), programName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }
        // Any other kind of "programs" value yields null.
        if (programs.ValueKind == JsonValueKind.Object && programs.TryGetProperty(programName, out JsonElement value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Returns the part before the first dot, or the whole string when there is none: "abc1234.2"
    /// gives "abc1234".
    /// </summary>
    public static string? SourceCommit(string commit)
    {
        int dot = commit.IndexOf('.');
        return dot >= 0 ? commit[..dot] : commit;
    }

    /// <summary>Zerlegt eine Informational-Version ("Basis+Commit") in Basis und Commit
    /// (ohne "+" ist der Commit leer).</summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        // A null input becomes "" and surrounding whitespace is trimmed. Only the first '+'
        // splits, so "1.2.0+abc+x" gives ("1.2.0", "abc+x").
        string informationalText = informational?.Trim() ?? "";
        int plus = informationalText.IndexOf('+');
        return plus >= 0
            ? (informationalText[..plus], informationalText[(plus + 1)..])
            : (informationalText, "");
    }

    /// <summary>Versionsvergleich: Ziffernblöcke numerisch (fehlende Blöcke = 0); danach gilt eine Version
    /// ohne Vorabversions-Teil als neuer, sonst wird der Vorabversions-Text ordinal verglichen.
    /// Ergebnis kleiner 0 / 0 / größer 0.</summary>
    public static int CompareVersions(string a, string b)
    {
        (int[] baseA, string preA) = ParseVersion(a.Trim());
        (int[] baseB, string preB) = ParseVersion(b.Trim());
        // Missing parts count as 0, so "1.2" equals "1.2.0"; the first differing part decides the
        // result.
        for (int i = 0; i < Math.Max(baseA.Length, baseB.Length); i++)
        {
            int x = i < baseA.Length ? baseA[i] : 0;
            int y = i < baseB.Length ? baseB[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        // With equal numeric parts, a release outranks a prerelease, so "1.2.0" is newer than
        // "1.2.0-rc1". Two prereleases compare ordinally, so "rc1" is newer than "beta".
        if (preA.Length == 0 && preB.Length > 0)
        {
            return 1;
        }
        if (preA.Length > 0 && preB.Length == 0)
        {
            return -1;
        }
        return string.CompareOrdinal(preA, preB);
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a non-string value, so callers
    /// only need to test Length.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object &&
           e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Splits at the first '-': "1.4.2-rc1" gives ([1, 4, 2], "rc1"). Parts that int.TryParse
    /// rejects become 0, so "v1.2" gives [0, 2].
    /// </summary>
    internal static (int[] Base, string Prerelease) ParseVersion(string v)
    {
        int dash = v.IndexOf('-');
        string bare = dash < 0 ? v : v[..dash];
        string prerelease = dash < 0 ? "" : v[(dash + 1)..];
        return (bare.Split('.').Select(static x => int.TryParse(x, out int n) ? n : 0).ToArray(), prerelease);
    }
}
