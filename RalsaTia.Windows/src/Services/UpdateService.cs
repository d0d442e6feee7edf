using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using RalsaTia.Core.Branding;
using RalsaTia.Core.Updates;
using RalsaTia.Dialogs;

using System.Reflection;
using System.Threading;

namespace RalsaTia.Services
{
    /// <summary>
    /// Automatischer Update-Ablauf für NeoWrite.
    ///
    /// Prüfen: Beim Start im Hintergrund und einige Sekunden verzögert – das Programm
    /// geht so schnell auf, als gäbe es den Dienst nicht. Manuell über das Menü.
    /// Die Prüfdatei wird gegen den eingebauten Signaturschlüssel geprüft – ohne gültige Signatur wird sie verworfen; so kann kein unterwegs getauschter Server fremde Software als Update unterschieben.
    ///
    /// Einspielen: Das Update wird zu einer exe daneben geladen und SHA-256 geprüft. Die
    /// laufende exe wird dann umbenannt (zulässig) und die neue am alten Platz installiert. Beim
    /// nächsten Start räumt CleanupLeftovers die .old-Datei weg. Fehlen Schreibrechte im Ordner,
    /// meldet InstallAsync das vor dem Herunterladen.
    /// </summary>
    public static class UpdateService
    {
        private static readonly HttpClient Http = CreateClient();

        public static string InformationalVersion =>
            Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0";

        public static string DisplayVersion
        {
            get
            {
                var (version, hash) = UpdateCheck.SplitInformational(InformationalVersion);
                // For example, version "1.3.1" with hash "4a04817c2d" shows "1.3.1 (4a04817)". A
                // hash shorter than 7 characters shows the version alone.
                return hash.Length >= 7 ? version + " (" + hash[..7] + ")" : version;
            }
        }

        // -- Prüfen ---------------------------------------------------------

        public sealed class Preferences
        {
            public bool CheckOnStartup { get; set; } = true;
            /// <summary>Übersprungene Version als "1.3.1-4a04817", zu der beim Start kein Hinweis mehr erscheint; null, solange nichts übersprungen wurde.</summary>
            public string? Skipped { get; set; }
        }

        public static bool RestartPending { get; set; }
        /// <summary>
        /// Set only after the new exe is in place. From then on, offers are no longer shown in this
        /// process.
        /// </summary>
        public static bool Installed { get; private set; }

        private static string? ExePath => Environment.ProcessPath;
        private const string ExeName = "RalsaTia.exe";
        private const string LegacyExeName = "NeoWrite.exe";

        /// <summary>
        /// Self-update requires the process to run under one of the two known file names, compared
        /// case-insensitively. Otherwise CleanupLeftovers does nothing either.
        /// </summary>
        public static bool CanSelfUpdate
        {
            get
            {
                string? exe = ExePath;
                return exe != null && (
                    string.Equals(Path.GetFileName(exe), ExeName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(exe), LegacyExeName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public const string DownloadPage = "https://neooffice.galvovel.global/download/";

        // -- Prüfung --------------------------------------------------------

        public static async Task<UpdateOffer?> CheckAsync(CancellationToken ct = default)
        {
            // Cancelled by the caller or after 15 seconds, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Company builds read their own signed manifest. The core program uses latest.json
            // under DownloadPage.
            return UpdateCheck.Evaluate(
                await ManifestSignature.FetchVerifiedAsync(
                    Http, CompanyBranding.UpdateUrl ?? DownloadPage + "latest.json", timeout.Token).ConfigureAwait(false),
                InformationalVersion);
        }

        /// <summary>Stiller Start-Check im Hintergrund; Fehler (offline) bleiben unbemerkt.</summary>
        public static async void CheckOnStartup(Window owner, Action<string>? status = null)
        {
            try
            {
                var prefs = LoadPreferences();
                if (!prefs.CheckOnStartup) return;

                await Task.Delay(TimeSpan.FromSeconds(4)); // Programmstart nicht aufschieben

                try
                {
                    // The window may have closed during the delay or the check, so the dialog is
                    // shown only while it is still visible. An installed update or the skipped key
                    // also suppresses it.
                    if (await CheckAsync() is { } offer
                        && !Installed && KeyOf(offer) != prefs.Skipped
                        && owner.IsVisible)
                    {
                        UpdateDialog.Show(owner, offer);
                    }
                }
                catch { }

                // Runs even when the update check failed. The new theme is only announced here and
                // takes effect at the next start.
                if (await CompanyBranding.CheckForUpdateAsync() is { } && owner.IsVisible)
                    status?.Invoke("Neues Design von " + CompanyBranding.CompanyName + " geladen – es wird beim nächsten Start übernommen.");
            }
            catch { }
        }

        /// <summary>Manueller Menübefehl: immer prüfen und gegebenenfalls zeigen.</summary>
        public static async Task CheckInteractiveAsync(Window owner)
        {
            UpdateOffer? offer;
            try
            {
                offer = await CheckAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.Show(owner, "Nach Updates suchen",
                    "Der Update-Server ist nicht erreichbar:\n" + ex.Message, icon: DialogIcon.Warning);
                return;
            }
            if (offer is null || Installed)
                MessageDialog.Show(owner, "Nach Updates suchen",
                    Installed
                        ? "Das Update ist bereits installiert und startet beim nächsten Öffnen."
                        : "RalsaTia ist aktuell (Version " + DisplayVersion + ").", icon: DialogIcon.Info);
            else
                UpdateDialog.Show(owner, offer);
        }

        // -- Einspielen -----------------------------------------------------

        /// <summary>Lädt, prüft und übernimmt die exe. Fortschritt ist 0..1.</summary>
        public static async Task InstallAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct)
        {
            // Without a known process path nothing is downloaded.
            string exe = ExePath ?? throw new InvalidOperationException("Programmpfad unbekannt.");
            string dir = Path.GetDirectoryName(exe)!;
            // The download sits beside the exe, so the final File.Move is a rename within one
            // folder.
            string download = exe + ".download";
            // The local timestamp keeps repeated updates from colliding. CleanupLeftovers removes
            // these files by the ".old-*" pattern on a later start.
            string old = $"{exe}.old-{DateTime.Now:yyyyMMddHHmmss}";

            // Schreibrechte früh prüfen, damit der Nutzer nicht 100 MB vergeblich lädt
            try
            {
                // Creating the download file and deleting it at once proves the folder is writable
                // before anything is fetched.
                using var probe = File.Create(download, 1, FileOptions.DeleteOnClose);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                throw new UnauthorizedAccessException("Keine Schreibrechte im Programmordner:\n" + dir, ex);
            }

            try
            {
                using (var response = await Http.GetAsync(
                           offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header the offer's size is used. Progress is
                    // clamped to 1.0; for example, 30 MB of 60 MB reports 0.5.
                    long total = response.Content.Headers.ContentLength ?? offer.Size;
                    await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    await using (var target = new FileStream(download, FileMode.Create, FileAccess.Write,
                                     FileShare.None, 65536, useAsync: true))
                    using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        byte[] buffer = new byte[65536];
                        long done = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                        {
                            sha.AppendData(buffer, 0, read);
                            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            done += read;
                            if (total > 0) progress?.Report(Math.Min(1.0, done / (double)total));
                        }
                        await target.FlushAsync(ct).ConfigureAwait(false);

                        // The hex is lowercased and compared ordinally, so offer.Sha256 must be
                        // lowercase to match. A mismatch aborts before the running exe is touched.
                        string actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                        if (actual != offer.Sha256)
                            throw new InvalidDataException(
                                "Die heruntergeladene Datei ist beschädigt (SHA-256 stimmt nicht). " +
                                "Bitte später erneut versuchen.");
                    }
                }

                // Mindestprobe: Echte Windows-exe (MZ-Kopf), keine Fehlerseite
                using (var f = File.OpenRead(download))
                    if (f.ReadByte() != 'M' || f.ReadByte() != 'Z')
                        throw new InvalidDataException("Die heruntergeladene Datei ist keine Windows-exe.");

                // Last cancellation point. Past this the file swap either completes or rolls back.
                ct.ThrowIfCancellationRequested();

                // Die laufende exe darf umbenannt (nicht überschrieben) werden – dann die neue einsetzen
                File.Move(exe, old);
                // The new file is always named RalsaTia.exe, so an installation running as
                // NeoWrite.exe changes name with the update. The restart follows _restartPath to
                // the new name.
                string restartPath = Path.Combine(dir, ExeName);
                try
                {
                    File.Move(download, restartPath);
                    _restartPath = restartPath;
                }
                catch
                {
                    // If placing the new file fails, the old exe goes back under its original
                    // name. The outer catch then removes the download.
                    File.Move(old, exe); // Rollback
                    throw;
                }

                Installed = true;
            }
            catch
            {
                DeleteQuietly(download);
                throw;
            }
        }

        /// <summary>Altdateien von früheren Updates löschen. Noch gesperrte überspringt die Routine.</summary>
        public static void CleanupLeftovers()
        {
            string? exe = ExePath;
            if (exe is null || !CanSelfUpdate) return;
            // Runs on the thread pool so startup does not wait on file I/O. Files still locked are
            // skipped and retried on a later start.
            _ = Task.Run(() =>
            {
                try
                {
                    string dir = Path.GetDirectoryName(exe)!;
                    string name = Path.GetFileName(exe);
                    foreach (var file in Directory.EnumerateFiles(dir, name + ".old-*"))
                        DeleteQuietly(file);
                    foreach (var file in Directory.EnumerateFiles(dir, "NeoWrite.exe.old-*"))
                        DeleteQuietly(file);
                    // Only a .download file untouched for more than an hour is removed. Newer ones
                    // stay.
                    if (File.Exists(exe + ".download") &&
                        File.GetLastWriteTimeUtc(exe + ".download") < DateTime.UtcNow.AddHours(-1))
                        DeleteQuietly(exe + ".download");
                }
                catch { }
            });
        }

        /// <summary>Programm am Ende neu starten, nachdem Fenster und Einstellungen geschlossen/gespeichert sind.</summary>
        public static void RestartIfPending()
        {
            // Uses the path of a freshly installed exe when there is one, otherwise the current
            // process path.
            if (!RestartPending || ExePath is null) return;
            try
            {
                string path = _restartPath ?? ExePath!;
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path)!
                })?.Dispose();
            }
            catch { }
        }

        public static void OpenDownloadPage()
        {
            try
            {
                // UseShellExecute is required to open a URL in the default browser.
                Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true })?.Dispose();
            }
            catch { }
        }

        // Neuer Dateiname nach dem Wechsel von NeoWrite auf den neutralen Produktnamen RalsaTia:
        // frische Installationen erhalten RalsaTia.exe, vorhandene NeoWrite.exe-Installationen bleiben aktualisierbar.
        private static string? _restartPath;

        // -- Einstellungen --------------------------------------------------

        private static string PrefsFile => Path.Combine(AppPaths.Root, "update.json");

        /// <summary>
        /// A missing, unreadable or corrupt file, or a JSON null, yields the defaults, so the
        /// startup check stays on.
        /// </summary>
        public static Preferences LoadPreferences()
        {
            try
            {
                if (File.Exists(PrefsFile))
                    return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PrefsFile)) ?? new Preferences();
            }
            catch { }
            return new Preferences();
        }

        /// <summary>
        /// Write failures are dropped silently.
        /// </summary>
        public static void SavePreferences(Preferences prefs)
        {
            try
            {
                File.WriteAllText(PrefsFile,
                    JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Same format as Preferences.Skipped: version "1.3.1" with commit "4a04817c2d" gives
        /// "1.3.1-4a04817".
        /// </summary>
        public static string KeyOf(UpdateOffer offer) =>
            offer.Version + "-" + (offer.Commit.Length >= 7 ? offer.Commit[..7] : offer.Commit);

        // -- Helfer ---------------------------------------------------------

        private static HttpClient CreateClient()
        {
            // This client is shared by manifest checks and exe downloads.
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            string version = UpdateCheck.SplitInformational(InformationalVersion).Item1;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RalsaTia/" + version);
            return client;
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                // File.Delete fails on read-only files, so the attributes are reset first.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch { }
        }
    }
}
