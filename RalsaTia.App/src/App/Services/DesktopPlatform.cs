/*
 * Supplies the default Linux desktop behaviour behind the platform interface. Data and cache
 * folders follow XDG_CONFIG_HOME and XDG_CACHE_HOME, falling back to ~/.config and ~/.cache. Links
 * open through xdg-open, updates are not installed in-app, and no license is required. Reading
 * DataDirectory also moves a folder still under the old name to the new one through
 * LegacyData.Adopt. Platform.Current starts as a new DesktopPlatform, and every member is virtual,
 * so other platforms can override single pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace RalsaTia.App.Services;

/// <summary>Fehler bei der Anmeldung am Portal-Konto.</summary>
public sealed class AccountSignInException : Exception
{
    /// <summary>
    /// Code is a short machine-readable reason, such as "unsupported" from the interface's default
    /// sign-in, kept apart from the user-facing message.
    /// </summary>
    public AccountSignInException(string code, string message)
        : base(message) { Code = code; }

    public string Code { get; }
}

/// <summary>Grundfall Desktop (Linux) – der Avalonia-Weg über den Dateidialog.</summary>
public class DesktopPlatform : IPlatform
{
    public virtual bool IsMobile => false;

    public virtual string Name => "Linux";

    public virtual string DataDirectory
    {
        get
        {
            // An unset or empty variable falls back to ~/.config under the user profile, giving
            // for example ~/.config/RalsaTia.
            string? xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string configHome = string.IsNullOrEmpty(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            string dir = Path.Combine(configHome, "RalsaTia");
            // This runs on every read: when only the old-named folder exists, it is moved to the
            // new name, and the new path is returned either way.
            return LegacyData.Adopt(Path.Combine(configHome, LegacyData.OldName), dir);
        }
    }

    public virtual string CacheDirectory
    {
        get
        {
            string? xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            string cacheHome = string.IsNullOrEmpty(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")
                : xdg;
            return Path.Combine(cacheHome, "RalsaTia");
        }
    }

    public virtual string UpdateEntry => "RalsaTia-Linux";
    public virtual string UpdateFileKey => "deb";

    /// <summary>
    /// Leaves the file untouched and completes with null.
    /// </summary>
    public virtual Task<string?> InstallUpdateAsync(string file)
        => Task.FromResult<string?>(null);

    public virtual void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute off and the URL added through ArgumentList, xdg-open gets the
            // URL as one argument, so spaces or shell characters in it are not split or
            // interpreted.
            var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(url);
            Process.Start(psi);
        }
        catch { /* kein Browser verfügbar */ }
    }

    public virtual bool RequiresLicense => false;

    /// <summary>
    /// Id and name are both the machine name; License hashes DeviceId into the device fingerprint,
    /// so renaming the machine changes that fingerprint.
    /// </summary>
    public virtual string DeviceId => Environment.MachineName;

    public virtual string DeviceName => Environment.MachineName;

    public virtual IEnumerable<string> ReadSiblingLicenses() => Array.Empty<string>();

    public virtual async Task WriteStorageFileAsync(IStorageFile target, string localFile)
    {
        // When the target has a local path, a plain overwriting copy is enough; otherwise the file
        // is streamed into the storage provider.
        string? path = target.TryGetLocalPath();
        if (path is not null)
        {
            File.Copy(localFile, path, overwrite: true);
            return;
        }

        using var src = File.OpenRead(localFile);
        await using var dst = await target.OpenWriteAsync();
        // Truncating first keeps the tail of longer old content from surviving after the new
        // bytes, where the stream allows it.
        if (dst.CanSeek)
            dst.SetLength(0);
        await src.CopyToAsync(dst);
    }
}

/// <summary>Die Plattform, auf der die App läuft.</summary>
public static class Platform
{
    /// <summary>Wird beim Start für die jeweilige Plattform gesetzt.</summary>
    public static IPlatform Current { get; set; } = new DesktopPlatform();
}
