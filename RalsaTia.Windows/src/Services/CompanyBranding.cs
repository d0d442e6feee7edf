/*
 * Applies a company color scheme to WPF resource dictionaries and keeps that scheme current from
 * the company feed. This only happens when the assembly metadata carries a company id and an https
 * feed. Initialize picks the newest valid pack from the on-disk caches and the embedded resource
 * and stores it in Theme. LoadTheme then reads Theme to rewrite the colors of each dictionary it
 * loads. CheckForUpdateAsync compares the feed's version with Theme, then downloads, verifies and
 * caches a newer pack, so the new pack only takes effect when Initialize runs on a later start.
 * All pack reading goes through ReadPack, which returns null instead of throwing for malformed
 * archives.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalsaTia.Core.Branding;
using RalsaTia.Dialogs;

using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalsaTia.Services
{
    /// <summary>
    /// Firmen-Design: wird das Programm aus dem CI-Generator gebaut, bringt es das
    /// Firmen-Design in die eigenen Ressource-Wörterbücher ein. Ein neueres Design der Firma
    /// wird von der Firmen-Website geladen. Programme ohne Firmenkennung verhalten sich vollkommen wie bisher.
    /// </summary>
    public static class CompanyBranding
    {
        /// <summary>WPF-Ressourcenname der eingebauten Firmenpackung.</summary>
        private const string EmbeddedPack = "NeoCompanyTheme.zip";
        /// <summary>
        /// File name used in every cache directory, both when reading and when writing a downloaded
        /// pack.
        /// </summary>
        private const string CacheFile = "theme.zip";

        /// <summary>Firmenkennung aus dem CI-Generator; leer im neutralen Kernprogramm.</summary>
        public static string CompanyId { get; } = Metadata("NeoCompanyId");
        /// <summary>
        /// Relative paths such as theme/theme.json and download/latest.json are appended to this
        /// value without adding a separator.
        /// </summary>
        public static string Feed { get; } = Metadata("NeoCompanyFeed");
        /// <summary>
        /// Both metadata values must be present and the feed must start with https. Otherwise
        /// Initialize and CheckForUpdateAsync return at once and UpdateUrl is null.
        /// </summary>
        public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

        /// <summary>
        /// Stays null until Initialize finds a pack. While it is null, LoadTheme returns
        /// dictionaries unchanged and CheckForUpdateAsync compares against version 0.
        /// </summary>
        public static CompanyThemeData? Theme { get; private set; }
        /// <summary>Name der Firma für Fenstertitel und Über-Dialog; fehlt er im Design, die Firmenkennung.</summary>
        public static string CompanyName => Theme?.CompanyName is { Length: > 0 } n ? n : CompanyId;

        /// <summary>Web-Updatemanifest der Firmen-Edition; im Kernprogramm null.</summary>
        public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

        public static void Initialize()
        {
            if (!IsCompanyBuild) return;
            // Either candidate may be null, and the pack with the highest Version wins. Example:
            // embedded 3 and cached 5 gives 5. With no cache the embedded pack is used, and with
            // neither pack Theme stays null. On a tie the cached pack wins, because it comes first
            // and the sort is stable.
            Theme = new[] { ReadCache(), ReadEmbedded() }
                .Where(c => c != null)
                .OrderByDescending(c => c!.Version)
                .FirstOrDefault();
        }
        /// <summary>
        /// Lädt eine Design-Datei und färbt sie mit den Farben des Firmen-Designs um;
        /// ohne Firmen-Design bleibt sie unverändert.
        /// Die Schlüssel bleiben dieselben, es ändern sich nur die Werte.
        /// </summary>
        public static ResourceDictionary LoadTheme(Uri source)
        {
            // This is the instance that is returned, and its brushes, effects and bare colors are
            // the ones rewritten below.
            var dict = new ResourceDictionary { Source = source };
            if (Theme == null || Theme.Colors.Count == 0) return dict;
            // Eigene Lade-Kopie: Aus ihr werden die ursprünglichen Werte gelesen.
            ResourceDictionary o = new ResourceDictionary { Source = source };
            // Only entries whose key ends in "Color" and whose value is a Color feed the map. For
            // example, "AccentColor" holding #FF123456 becomes AccentColor → 0xFF123456.
            var values = new Dictionary<string, uint>();
            foreach (var k in o.Keys.OfType<string>())
            {
                if (!k.EndsWith("Color", StringComparison.Ordinal)) continue;
                if (o[k] is not Color c) continue;
                values[k] = ToArgb(c);
            }
            // BuildMap turns these base colors and the company colors into the (from, to) ARGB
            // pairs that every Map call below uses.
            var map = CompanyTheme.BuildMap(values, Theme.Colors);
            // Schlüssel vorher sichern: Während des Überschreibens darf nicht aufgezählt werden.
            var colors = new List<object>();
            // Uses reference equality so a brush shared by several keys or drawings is recolored
            // once. A second pass would map the already mapped color again.
            var done = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (var key in o.Keys.Cast<object>().ToList())
            {
                // The type test reads the copy, but recoloring targets the matching entry in dict,
                // which is what callers receive.
                switch (o[key])
                {
                    case Color:
                        colors.Add(key);
                        break;
                    case Brush or DropShadowEffect:
                        Recolor(dict[key], map, done);
                        break;
                }
            }
            // Nackte Farben (Scrollbalken, Hover) sind unveränderlich: Sie werden ersetzt.
            foreach (var key in colors)
                if (dict[key] is Color c) dict[key] = Map(c, map);
            return dict;
        }
        /// <summary>Färbt veränderliche Pinsel und Schatten an Ort und Stelle um; eingefrorene bleiben unberührt.</summary>
        private static void Recolor(
            object? value, IReadOnlyList<(uint from, uint to)> map, HashSet<object> done)
        {
            // Frozen objects cannot be changed and are skipped. done.Add returns false for an
            // object already handled, which also stops repeated visits through shared drawings.
            if (value is null || value is Freezable { IsFrozen: true }
                || !done.Add(value)) return;
            switch (value)
            {
                case SolidColorBrush b:
                    b.Color = Map(b.Color, map);
                    break;
                // Each stop is checked on its own, because a mutable gradient can still hold
                // frozen stops.
                case GradientBrush gb:
                    foreach (var stop in gb.GradientStops)
                        if (!stop.IsFrozen) stop.Color = Map(stop.Color, map);
                    break;
                case DrawingBrush db:
                    RecolorDrawing(db.Drawing, map, done);
                    break;
                case DropShadowEffect e:
                    e.Color = Map(e.Color, map);
                    break;
            }
        }
        private static void RecolorDrawing(Drawing? drawing,
            IReadOnlyList<(uint from, uint to)> map, HashSet<object> done)
        {
            // A frozen group is not descended into. For a geometry drawing, Recolor performs the
            // frozen test on each brush.
            if (drawing is DrawingGroup { IsFrozen: false } g)
            {
                foreach (var child in g.Children) RecolorDrawing(child, map, done);
            }
            else if (drawing is GeometryDrawing gd)
            {
                Recolor(gd.Brush, map, done);
                // Pen may be null, and Recolor returns at once on a null brush.
                Recolor(gd.Pen?.Brush, map, done);
            }
        }

        // =========================================================================
        // Aktualisierung
        // =========================================================================

        /// <summary>
        /// Prüft unauffällig, ob die Firma ein neues Design veröffentlicht hat. Das Firmen-Design wird
        /// dabei nicht gewechselt, sondern liegt im Cache bereit und gilt ab dem nächsten Start.
        /// </summary>
        public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
        {
            if (!IsCompanyBuild) return null;
            // Only the listed network, cancellation, I/O and parse exceptions become null; any
            // other exception reaches the caller.
            try
            {
                var feed = CompanyTheme.ParseFeed(await Http.GetStringAsync(Feed + "theme/theme.json", ct));
                // Only a version strictly above the active pack counts. With no Theme, any version
                // above 0 qualifies.
                if (feed == null || feed.Version <= (Theme?.Version ?? 0)) return null;
                // A pack at this version or newer was already cached by an earlier check, so its
                // version is reported without downloading again.
                if (ReadCache() is { } have && have.Version >= feed.Version) return have.Version;
                var data = await Http.GetByteArrayAsync(feed.PackUrl, ct);
                // The byte size and the SHA-256 from the feed must both match, and the hex
                // comparison ignores case. After that, the pack must parse and carry exactly the
                // feed's version.
                if (data.Length != feed.Size) return null;
                if (!Convert.ToHexString(SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
                var pack = ReadPack(data);
                if (pack == null || pack.Version != feed.Version) return null;
                // Design speichern; fehlen die Rechte am Programmordner, genügt der lokale Cache.
                foreach (var dir in CacheDirectories())
                    try
                    {
                        // Directories are tried in CacheDirectories order, and the method returns
                        // after the first successful write. I/O or permission errors move on to
                        // the next directory, and the final null means none could be written.
                        Directory.CreateDirectory(dir);
                        var path = Path.Combine(dir, CacheFile);
                        var tmp = path + ".tmp";
                        // Writing a .tmp file and then moving it over theme.zip keeps a reader
                        // from ever seeing a half-written pack.
                        await File.WriteAllBytesAsync(tmp, data, ct);
                        File.Move(tmp, path, true);
                        return feed.Version;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or IOException or FormatException or JsonException or InvalidDataException) { return null; }
        }

        /// <summary>
        /// The program root is yielded first, and only in portable mode; the per-user local
        /// application data folder always comes last. As a result, writes prefer the portable
        /// folder, while reads look at every folder yielded.
        /// </summary>
        private static IEnumerable<string> CacheDirectories()
        {
            string legacy = AppPaths.Root;
            if (AppPaths.IsPortable) yield return legacy;
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoVel", "RalsaTia");
        }
        private static CompanyThemeData? ReadCache()
        {
            CompanyThemeData? best = null;
            foreach (var dir in CacheDirectories())
                try
                {
                    var file = Path.Combine(dir, CacheFile);
                    if (!File.Exists(file)) continue;
                    // Packs with another company id are ignored, and across directories the
                    // highest version wins. An unreadable directory is skipped rather than failing
                    // the whole read.
                    if (ReadPack(File.ReadAllBytes(file)) is { CompanyId: var id } t && id == CompanyId
                        && (best == null || t.Version > best.Version)) best = t;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            return best;
        }
        private static CompanyThemeData? ReadEmbedded()
        {
            // Without the embedded resource the method returns null.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPack);
            if (stream == null) return null;
            var ms = new MemoryStream();
            try { stream.CopyTo(ms); return ReadPack(ms.ToArray()); }
            finally { ms.Dispose(); }
        }
        /// <summary>Liest eine Design-Packung (.zip mit theme.json). Fremdes wird abgewiesen.</summary>
        private static CompanyThemeData? ReadPack(byte[] data)
        {
            // Oversized input is rejected before any decompression starts.
            if (data.Length > CompanyTheme.MaxPackSize) return null;
            try
            {
                using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
                var entry = zip.GetEntry("theme.json");
                // This limit applies to the uncompressed size of theme.json, 1,048,576 bytes. No
                // other archive entry is read.
                if (entry == null || entry.Length > 1024 * 1024) return null;
                using var reader = new StreamReader(entry.Open());
                return CompanyTheme.Parse(reader.ReadToEnd());
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException
                or JsonException or IOException) { return null; }
        }
        /// <summary>
        /// The first metadata attribute with the key wins, and its value is trimmed. A missing
        /// attribute or value gives an empty string, which makes IsCompanyBuild false.
        /// </summary>
        private static string Metadata(string key) =>
            Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";
        /// <summary>
        /// Shared by the feed and pack requests, with a 30 second timeout per request.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // ToString(3) gives major.minor.build, so version 2.4.1 sends "RalsaTia/2.4.1
            // (Firmen-Edition)". Without a version the agent reads "RalsaTia/0 (Firmen-Edition)".
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RalsaTia/" + version + " (Firmen-Edition)");
            return client;
        }

        // =========================================================================
        // Umfärben
        // =========================================================================

        private static uint ToArgb(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
        /// <summary>
        /// Packs the color into 0xAARRGGBB, maps it through CompanyTheme.MapColor with 48 as its
        /// third argument, and unpacks the result. For example, 0xFF123456 yields A 0xFF, R 0x12, G
        /// 0x34, B 0x56, since each byte cast keeps only the low eight bits.
        /// </summary>
        private static Color Map(Color c, IReadOnlyList<(uint from, uint to)> map)
        {
            uint argb = CompanyTheme.MapColor(ToArgb(c), map, 48);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16),
                (byte)(argb >> 8), (byte)argb);
        }
        /// <summary>
        /// Unlike Recolor, this builds new frozen copies and never changes the given brush. An
        /// unsupported brush type returns null so the caller can keep the original, and solid
        /// brushes keep their Opacity.
        /// </summary>
        private static Brush? MapBrush(Brush? brush, IReadOnlyList<(uint from, uint to)> map)
        {
            switch (brush)
            {
                case SolidColorBrush sb:
                    var solid = new SolidColorBrush(Map(sb.Color, map)) { Opacity = sb.Opacity };
                    solid.Freeze();
                    return solid;
                case GradientBrush gb:
                    var grad = gb.Clone();
                    foreach (var stop in grad.GradientStops) stop.Color = Map(stop.Color, map);
                    grad.Freeze();
                    return grad;
                case DrawingBrush db:
                    var drawing = db.Clone();
                    MapDrawing(drawing.Drawing, map);
                    drawing.Freeze();
                    return drawing;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Walks the drawing tree and replaces each geometry drawing's fill and pen brush with its
        /// mapped copy. A brush stays in place when MapBrush returns null.
        /// </summary>
        private static void MapDrawing(Drawing? drawing, IReadOnlyList<(uint from, uint to)> map)
        {
            switch (drawing)
            {
                case DrawingGroup g:
                    foreach (var child in g.Children) MapDrawing(child, map);
                    break;
                case GeometryDrawing gd:
                    if (gd.Brush != null) gd.Brush = MapBrush(gd.Brush, map) ?? gd.Brush;
                    if (gd.Pen?.Brush != null) gd.Pen.Brush = MapBrush(gd.Pen.Brush, map) ?? gd.Pen.Brush;
                    break;
            }
        }
        private static DropShadowEffect MapEffect(DropShadowEffect e,
            IReadOnlyList<(uint from, uint to)> map)
        {
            // The clone takes the mapped source color and is then frozen, leaving the source
            // effect unchanged.
            var clone = e.Clone();
            clone.Color = Map(e.Color, map);
            clone.Freeze();
            return clone;
        }
    }
}
