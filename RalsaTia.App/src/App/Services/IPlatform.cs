using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace RalsaTia.App.Services;

/// <summary>
/// Stellt alles bereit, was je nach Betriebssystem unterschiedlich ist:
/// Datenordner, Dateien übergeben, Aktualisieren, Lizenz und Anmeldung.
/// </summary>
public interface IPlatform
{
	/// <summary>Wahr wenn Telefon/Tablet-Oberfläche.</summary>
	bool IsMobile { get; }


    string Name { get; }

    /// <summary>Schreibbarer Ordner für Einstellungen, Vokabeln, Korrekturen usw.</summary>
    string DataDirectory { get; }

    string CacheDirectory { get; }

    /// <summary>Eintrag und Dateiart dieser Plattform im Update-Manifest.</summary>
    string UpdateEntry { get; }
    /// <summary>
    /// Also used as the file extension when a download URL yields no file name.
    /// </summary>
    string UpdateFileKey { get; }

    /// <summary>Installiert die heruntergeladene Aktualisierung; liefert Ergebnis.</summary>
    Task<string?> InstallUpdateAsync(string file);

    /// <summary>Schreibt lokale Datei in ausgewählte URI-Quelle (z. B. Content-Provider-Uri) zurück.</summary>
    Task WriteStorageFileAsync(IStorageFile target, string localFile);

    /// <summary>Links auf dem System-Browser öffnen (Update, Kaufseite, Bedienungsanleitung).</summary>
    void OpenUrl(string url);

    bool RequiresLicense { get; }

    /// <summary>
    /// Raw input to License.DeviceHash. If it changes on a device, the stored licence no longer
    /// matches that device.
    /// </summary>
    string DeviceId { get; }

    string DeviceName { get; }

    /// <summary>
    /// Each string is the full content of a lizenz.json. License.Current verifies them in order and
    /// adopts the first valid one.
    /// </summary>
    IEnumerable<string> ReadSiblingLicenses();

    /// <summary>Wahr, wenn Aktualisierungen über den Store laufen.</summary>
    bool UpdatesViaStore => false;

    /// <summary>Öffnet den Store; standardmäßig geschieht nichts.</summary>
    void OpenStore()
    {
    }

    // ---- Anmeldung am Portal-Konto für die Aktivierung ----
    /// <summary>
    /// Wahr, wo die Anmeldung im System-Browser einsatzfertig implementiert ist.
    /// </summary>
    bool AccountSignInAvailable => false;

    /// <summary>
    /// Meldet am Portal-Konto an und liefert die Tokens für
    /// portal/api/lizenz/aktivieren-konto.
    /// Wirft AccountSignInException.
    /// </summary>
    Task<AccountTokens> SignInWithAccountAsync(string clientId, string nonce)
        => throw new AccountSignInException("unsupported",
            "Die Anmeldung mit GalvoVel ist hier nicht verfügbar.");
}

/// <summary>Tokens aus der Anmeldung am Portal-Konto.</summary>
public sealed record AccountTokens(string IdToken, string AccessToken);
