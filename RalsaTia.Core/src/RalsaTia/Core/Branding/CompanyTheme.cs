/*
 * Reads a company theme JSON and an update-feed JSON, and recolors ARGB pixels toward company
 * colors. Parse yields the color tokens, which BuildMap pairs with a base palette into RGB-to-RGB
 * entries that MapColor then applies per pixel. ParseFeed accepts a feed only with an https pack
 * address, a 64-character hash and a size from 1 to MaxPackSize.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;

namespace RalsaTia.Core.Branding;

/// <summary>Theme-Feed-Snapshot: Version, Pack-Adresse, SHA-256 und Größe.</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

public static class CompanyTheme
{
    /// <summary>Maximale Pack-Größe (40 MiB).</summary>
    public const long MaxPackSize = 40L * 1024 * 1024; // 41 943 040 Bytes

    /// <summary>
    /// Throws FormatException unless the root is an object with integer schema 1. Color entries
    /// that are not parseable strings are skipped silently, and a missing company object yields
    /// empty id and name.
    /// </summary>
    public static CompanyThemeData Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema") != 1)
            throw new FormatException("Unbekanntes Theme-Format.");
        var colors = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (root.TryGetProperty("colors", out var colorsEl) && colorsEl.ValueKind == JsonValueKind.Object)
            foreach (var p in colorsEl.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && TryParseColor(p.Value.GetString(), out var argb))
                    colors[p.Name] = argb;
        var company = root.TryGetProperty("company", out var companyEl) ? companyEl : (JsonElement?)null;
        return new CompanyThemeData
        {
            Version = Int(root, "version"),
            CompanyId = Str(company, "id"),
            CompanyName = Str(company, "name"),
            Colors = colors,
        };
    }

    /// <summary>
    /// Validation failures return null rather than throwing, but malformed JSON still throws from
    /// JsonDocument.Parse.
    /// </summary>
    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var pack = Str(root, "pack");
        // Lowercased so later hash comparisons ignore case; only the length is checked below, not
        // that the characters are hex.
        var sha = Str(root, "sha256").ToLowerInvariant();
        // A missing, non-numeric or non-Int64 size becomes 0, which the size check below rejects.
        var size = root.TryGetProperty("size", out var sEl) && sEl.ValueKind == JsonValueKind.Number && sEl.TryGetInt64(out var s) ? s : 0L;
        if (!Uri.TryCreate(pack, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
        // For example, a size of 41943040 passes, while 41943041 or 0 returns null.
        if (sha.Length != 64 || size <= 0 || size > MaxPackSize) return null;
        return new(Int(root, "version"), pack, sha, size);
    }

    /// <summary>"#rrggbb" / "#aarrggbb" → ARGB (ohne Alpha: 0xFF).</summary>
    public static bool TryParseColor(string? value, out uint argb)
    {
        argb = 0;
        // Null becomes empty and fails. All leading '#' characters are stripped, so "#336699"
        // becomes "FF336699", giving 0xFF336699 with full alpha.
        var h = (value ?? "").Trim().TrimStart('#');
        if (h.Length == 6) h = "FF" + h;
        return h.Length == 8 && uint.TryParse(h, System.Globalization.NumberStyles.HexNumber,
                                              System.Globalization.CultureInfo.InvariantCulture, out argb);
    }

    /// <summary>Paletten-Masken: Basis-Token → Firmenwert → Mapping (sRGB, 0x00RRGGBB).</summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette, IReadOnlyDictionary<string, uint> company)
    {
        var map = new List<(uint From, uint To)>();
        // Alpha is dropped on both sides. If two base tokens share an RGB value, only the first
        // one enumerated is kept.
        foreach (var (token, from) in basePalette)
            if (company.TryGetValue(token, out var to) && !map.Exists(m => (m.From & 0x00FFFFFF) == (from & 0x00FFFFFF)))
                map.Add((from & 0x00FFFFFF, to & 0x00FFFFFF));
        return map;
    }

    static int Ch(uint c, int shift) => (int)((c >> shift) & 0xFF);

    // Je Kanal wird der Delta (aktueller Pixel − nächste Basis-Farbe) auf den
    // gematchten Firmen-Token addiert — Lichteffekte/Gradienten bleiben differenziert.
    // Zu weit entfernte Pixel (Bilder) bleiben unverändert.
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int maxDistance = 48)
    {
        if (map.Count == 0) return argb;
        var alpha = argb & 0xFF000000;
        var rgb = argb & 0x00FFFFFF;
        (uint From, uint To) best = default;
        int bestDist = int.MaxValue;
        foreach (var e in map)
        {
            var d = Distance(rgb, e.From);
            // Strict comparison means the earlier map entry wins a tie.
            if (d < bestDist) { bestDist = d; best = e; }
        }
        // An exact match takes the company RGB unchanged, keeping the pixel's alpha.
        if (bestDist == 0) return alpha | best.To;
        if (bestDist > maxDistance) return argb;
        // Adds the pixel's offset from the base color to the company color per channel, e.g. red
        // 0x40 with From 0x30 and To 0x80 gives 0x90, clamped to 0..255.
        uint Shift(int sh) => (uint)(Math.Clamp(Ch(rgb, sh) + Ch(best.To, sh) - Ch(best.From, sh), 0, 255) << sh);
        return alpha | Shift(16) | Shift(8) | Shift(0);
    }

    static int Distance(uint a, uint b)
    {
        int r = (int)((a >> 16) & 0xFF) - (int)((b >> 16) & 0xFF);
        int g = (int)((a >> 8) & 0xFF) - (int)((b >> 8) & 0xFF);
        int bl = (int)(a & 0xFF) - (int)(b & 0xFF);
        // Euclidean RGB distance truncated to int; the maximum is about 441, so the default
        // threshold of 48 is a small neighborhood.
        return (int)Math.Sqrt(r * r + g * g + bl * bl);
    }

    static string Str(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Numbers outside Int32 or with a fraction, like 1.5, fall back just like a missing property.
    /// </summary>
    static int Int(JsonElement? e, string name, int fallback = 0) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;
}
