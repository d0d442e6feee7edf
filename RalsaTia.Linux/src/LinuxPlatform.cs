/*
 * Copies a downloaded update package into the user's download folder and tries to open it in a
 * graphical package installer, then returns a German message for the user. DownloadDirectory asks
 * xdg-user-dir for that folder and otherwise uses ~/Downloads. TryStartAsync looks each installer
 * up on PATH and reports only whether it could be launched. If no installer starts, the folder is
 * opened and the message explains a manual apt install.
 */
using RalsaTia.App.Services;

namespace RalsaTia.Linux;

internal sealed class LinuxPlatform : DesktopPlatform
{
    public override async Task<string> InstallUpdateAsync(string file)
    {
        var downloads = DownloadDirectory();
        Directory.CreateDirectory(downloads);
        // Overwrites an earlier copy with the same file name.
        var target = Path.Combine(downloads, Path.GetFileName(file)); File.Copy(file, target, true);
        // Installers are tried in this order, and the first one that launches ends the loop;
        // gnome-software takes the file after --local-filename.
        foreach (var installer in new[] { "gnome-software", "plasma-discover", "gdebi-gtk" })
            if (await TryStartAsync(installer, installer == "gnome-software" ? new[] { "--local-filename", target } : new[] { target }))
                return $"Die neue Version wurde nach {target} geladen und die Paketinstallation geöffnet.\n\nNach der Installation RalsaTia neu starten.";
        await TryStartAsync("xdg-open", new[] { downloads });
        return $"Die neue Version wurde nach {target} geladen.\n\nInstallation per Doppelklick im Dateimanager oder im Terminal:\n" + $"sudo apt install \"{target}\"\n\nDanach RalsaTia neu starten.";
    }

    private static string DownloadDirectory()
    {
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo("xdg-user-dir", "DOWNLOAD") { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = System.Diagnostics.Process.Start(start);
            // An empty answer or a folder that doesn't exist falls through to ~/Downloads.
            var value = process?.StandardOutput.ReadToEnd().Trim(); process?.WaitForExit(2000);
            if (!string.IsNullOrEmpty(value) && Directory.Exists(value)) return value;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static async Task<bool> TryStartAsync(string exe, string[] args)
    {
        try
        {
            // Uses the first PATH entry that contains the file; with no PATH or no match the
            // method returns false.
            var path = Environment.GetEnvironmentVariable("PATH")?.Split(':').Select(x => Path.Combine(x, exe)).FirstOrDefault(File.Exists);
            if (path is null) return false;
            var start = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            System.Diagnostics.Process.Start(start)?.Dispose();
            await Task.Delay(300); return true;
        }
        catch { return false; }
    }
}
