/*
 * Checks and obtains an offline license: a JSON payload signed with Ed25519, bound to a hash of
 * this device, kept as lizenz.json in the platform data folder. Verify is the single check for
 * stored files, sibling-app licenses and server replies. It tests the signature, then version and
 * product, then device, then expiry. Current tries the own file first, then each sibling license,
 * and copies the first valid sibling into place. ActivateAsync (product key) and
 * ActivateWithAccountAsync (account sign-in, possibly in two rounds with a package choice) post to
 * the activation server, re-verify the returned license and store it only when valid.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Parameters;

namespace RalsaTia.App.Services;

/// <summary>Ergebnis der Prüfung eines Produktschlüssels (Android).</summary>
public sealed class LicenseInfo
{
    public bool Valid { get; init; }
    public string Error { get; init; } = "";
    public string Company { get; init; } = "";
    public string? Label { get; init; }
    public string Key { get; init; } = "";
    /// <summary>ISO-Datum (yyyy-mm-dd) oder null für „auf Lebenszeit“.</summary>
    public string? Expires { get; init; }
}

/// <summary>
/// Offline-Prüfung des Produktschlüssels:
/// Ed25519-signierte JSON-Lizenz, gebunden an den Gerätefingerabdruck.
/// </summary>
public static partial class License
{
	/// <summary>
	/// Computed on each use, so it follows whatever Platform.Current is at that moment.
	/// </summary>
	private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "lizenz.json");

	public const string Product = "NeoOffice-Android";

	/// <summary>Geräte-/Maschinenfingerabdruck. Algorithmus: SHA-256(Produkt + "|" + roher Geräteschlüssel), Hex klein.</summary>
	public static string DeviceHash(string rawDeviceId)
	{
		// The product name is part of the hashed input, so the same raw device id gives a
		// different fingerprint per product, and changing Product or the device id makes existing
		// licenses stop matching in Verify.
		byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(Product + "|" + rawDeviceId));
		// SHA-256 yields 32 bytes, which become 64 lowercase hex characters.
		return Convert.ToHexString(h).ToLowerInvariant();
	}

	/// <summary>Dieses Gerät (die Hash-Eingabe bleibt bei der Plattform).</summary>
	public static string MyDevice => DeviceHash(Platform.Current.DeviceId);

	/// <summary>Ed25519-Öffentlicher Schlüssel (Base64).</summary>
	public const string PublicKey = "DMTDyVo9QUilfW9txAgNYB9bZSBV4E2Wzg5hg3WCH6o=";

	/// <summary>Aktivierungs-Endpunkte (Produktschlüssel bzw. Portal-Konto).</summary>
	public const string ActivationUrl = "https://portal.example/portal/api/lizenz/aktivieren";
	public const string AccountActivationUrl = "https://portal.example/portal/api/lizenz/aktivieren-konto";

	/// <summary>OIDC-Client-ID der App für die Anmeldung am Portal-Konto.</summary>
	public const string AccountClientId = "YOUR_ACCOUNT_CLIENT_ID";

	/// <summary>"NeoOffice-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" → "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE".</summary>
	public static string NormalizeKey(string? text)
	{
		// After uppercasing, everything except A–Z and 0–9 is dropped, so dashes and spaces vanish
		// but letters of any prefix stay and count. For example, "aaaaa bbbbb-ccccc dddddeeeee"
		// leaves 25 characters. Null is treated as empty.
		string raw = NonKeyChars().Replace((text ?? "").ToUpperInvariant(), "");
		// Exactly 25 remaining characters are required; any other count returns "", which
		// ActivateAsync rejects before contacting the server.
		if (raw.Length != 25)
			return "";
		// The 25 characters are cut into five groups of five joined by dashes, giving
		// "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" for the example above.
		return string.Join("-", Enumerable.Range(0, 5).Select(i => raw.Substring(i * 5, 5)));
	}

	[GeneratedRegex("[^A-Z0-9]")]
	private static partial Regex NonKeyChars();

		/// <summary>
		/// Returns Valid only when all checks pass. Each failure carries a German message, and once
		/// the payload is parsed it also keeps company, label, key and expiry. The caller passes
		/// device and today, so the same check serves stored, sibling and freshly issued licenses.
		/// </summary>
		public static LicenseInfo Verify(string licenseB64, string signatureB64, string device, DateTime today)
		{
			byte[] license, signature, pub;
			try
			{
				// Trim tolerates whitespace or line breaks around the Base64 text; invalid Base64
				// in any of the three inputs reports a damaged file.
				license = Convert.FromBase64String(licenseB64.Trim());
				signature = Convert.FromBase64String(signatureB64.Trim());
				pub = Convert.FromBase64String(PublicKey);
			}
			catch (FormatException)
			{
				return new LicenseInfo { Error = "Die Lizenzdatei ist beschädigt." };
			}
			// Ed25519 signatures are 64 bytes and public keys 32, so other lengths cannot verify;
			// an empty payload is rejected as well.
			if (signature.Length != 64 || pub.Length != 32 || license.Length == 0)
				return new LicenseInfo { Error = "Die Lizenzdatei ist beschädigt." };

			// Ed25519 (BouncyCastle): prüft auf allen Plattformen gleich.
			var verifier = new Ed25519Signer();
			// The false argument puts the signer in verify mode, with the key read from offset 0.
			verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
			// The signature covers the raw payload bytes as decoded, before any JSON parsing, so
			// changing even whitespace in the payload fails verification.
			verifier.BlockUpdate(license, 0, license.Length);
			if (!verifier.VerifySignature(signature))
				return new LicenseInfo { Error = "Die Lizenz ist nicht gültig signiert." };

			using var doc = JsonDocument.Parse(license);
			var root = doc.RootElement;
			// S yields "" for a missing or non-string field, so, for example, a numeric "device"
			// compares as "" and fails the device check.
			string S(string n)
				=> root.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
			// A missing or non-integer "v" becomes 0, which fails the version test below.
			int v = root.TryGetProperty("v", out var vp) && vp.TryGetInt32(out int vi) ? vi : 0;
			// Empty label and expiry become null; a null Expires means the license does not end.
			var info = new LicenseInfo { Company = S("company"), Label = S("label") is { Length: > 0 } l ? l : null, Key = S("key"), Expires = S("expires") is { Length: > 0 } e ? e : null };

			// The checks run in a fixed order, and the first failure is returned: version and
			// product, then device, then expiry.
			if (v != 1 || S("product") != Product)
				return Fail(info, "Die Lizenz gilt für ein anderes Produkt.");
			// The device hash is compared ignoring case, so upper- or lowercase hex in the payload
			// both match.
			if (!string.Equals(S("device"), device, StringComparison.OrdinalIgnoreCase))
				return Fail(info, "Die Lizenz gehört zu einem anderen Gerät.");
			// Only the date parts are compared, so the license still holds on its expiry day and
			// fails from the next day on. An expiry string that does not parse leaves the license
			// valid.
			if (info.Expires is not null && DateTime.TryParse(info.Expires, out DateTime ex) && today.Date > ex.Date)
				return Fail(info, $"Die Lizenz ist am {ex:dd.MM.yyyy} abgelaufen.");

			return new LicenseInfo { Valid = true, Company = info.Company, Label = info.Label, Key = info.Key, Expires = info.Expires };
		}

		/// <summary>
		/// Fail copies the payload fields, so a caller can still show whose license failed and why.
		/// </summary>
		private static LicenseInfo Fail(LicenseInfo i, string error)
			=> new LicenseInfo { Error = error, Company = i.Company, Label = i.Label, Key = i.Key, Expires = i.Expires };

    /// <summary>
    /// Expects an object with string properties "license" and "signature", checked against this
    /// device and today's date. Invalid JSON, missing properties or wrong types all end in the
    /// catch as a damaged file.
    /// </summary>
    private static LicenseInfo VerifyJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return Verify(
                root.GetProperty("license").GetString() ?? "",
                root.GetProperty("signature").GetString() ?? "",
                MyDevice,
                DateTime.Today);
        }
        catch
        {
            return new LicenseInfo { Error = "Die Lizenzdatei ist beschädigt." };
        }
    }

	/// <summary>Die gültige Lizenz dieses Geräts (aus der gespeicherten lizenz.json bzw. einer Geschwister-App). Bei Ungültigkeit <see cref="LicenseInfo.Error"/> gesetzt.</summary>
	public static LicenseInfo Current()
	{
		// ownFail keeps the own file's failure so it can be reported when no sibling helps. A read
		// error resets it to null, which leads to "Noch nicht aktiviert".
		LicenseInfo? ownFail = null;
		try
		{
			if (File.Exists(FilePath))
			{
				ownFail = VerifyJson(File.ReadAllText(FilePath));
				if (ownFail.Valid) return ownFail;
			}
		}
		catch { ownFail = null; /* unlesbare Datei gilt als nicht vorhanden */ }

		// Siblings are tried in the platform's order. The first valid one is written to the own
		// file, so later calls find it there directly.
		foreach (string sibling in Platform.Current.ReadSiblingLicenses())
		{
			LicenseInfo l = VerifyJson(sibling);
			if (l.Valid) { Store(sibling); return l; }
		}
		return ownFail ?? new LicenseInfo { Error = "Noch nicht aktiviert." };
	}

	/// <summary>Rohe lizenz.json (für die Weitergabe an die Geschwister-App).</summary>
	public static string? StoredJson()
	{
		// Returns null both when the file is missing and when it cannot be read.
		try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
		catch { return null; }
	}

	/// <summary>Schreibt die signierte Lizenz in den Datenordner.</summary>
	private static void Store(string json)
	{
		Directory.CreateDirectory(Platform.Current.DataDirectory);
		// Writing to a .tmp file and then moving it over the target means an interrupted write
		// leaves the previous lizenz.json whole rather than truncated.
		string tmp = FilePath + ".tmp";
		File.WriteAllText(tmp, json);
		File.Move(tmp, FilePath, overwrite: true);
	}

	/// <summary>
	/// Produces URL-safe Base64 without padding; for example, 24 random bytes give 32 characters.
	/// </summary>
	private static string RandomToken(int bytes)
		=> Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
			.TrimEnd('=').Replace('+', '-').Replace('/', '_');

	/// <summary>
	/// Ergebnis der Aktivierung über das Portal-Konto:
	/// entweder ausgestellt (<see cref="Info"/>), oder zur Paketwahl bereit
	/// (<see cref="Options"/> zeigen, <see cref="Tokens"/>+<see cref="Nonce"/>
	/// für <see cref="ActivateWithAccountAsync"/> aufbewahren).
	/// </summary>
	public sealed class AccountActivation
	{
		public LicenseInfo? Info { get; init; }
		/// <summary>
		/// Each option holds the server's reference, a title, and a free count that defaults to 0
		/// when missing.
		/// </summary>
		public IReadOnlyList<(string Ref, string Title, long Free)> Options { get; init; } = Array.Empty<(string, string, long)>();
		public AccountTokens? Tokens { get; init; }
		public string Nonce { get; init; } = "";
	}

	/// <summary>
	/// Aktiviert über das Portal-Konto – KEIN Schlüssel zum Abtippen:
	/// Anmeldung über die Plattform, der Server signiert die Lizenz.
	/// Liegen mehrere passende Pakete vor, antwortet der Server mit
	/// <see cref="AccountActivation.Options"/> – eines wählen und mit
	/// <paramref name="choice"/> erneut anfordern.
	/// </summary>
	public static async Task<AccountActivation> ActivateWithAccountAsync(string appVersion, AccountActivation? previous = null, string? choice = null)
	{
		// A second round reuses the nonce and tokens from previous, so choosing a package needs no
		// new sign-in. A first call makes a fresh 24-byte nonce and hands it to the platform
		// sign-in.
		string nonce = previous?.Nonce is { Length: > 0 } n ? n : RandomToken(24);
		AccountTokens tokens = previous?.Tokens ?? await Platform.Current.SignInWithAccountAsync(AccountClientId, nonce);

		var body = new Dictionary<string, string?>
		{
			["product"] = Product,
			["device"] = MyDevice,
			["device_name"] = Platform.Current.DeviceName,
			["version"] = appVersion,
			["id_token"] = tokens.IdToken,
			["access_token"] = tokens.AccessToken,
			["nonce"] = nonce
		};
		// The choice field is sent only when non-empty, so the first round goes out without it.
		if (!string.IsNullOrEmpty(choice))
			body["choice"] = choice;

		using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		HttpResponseMessage resp;
		try
		{
			// Any failure while sending, including a timeout, becomes one
			// InvalidOperationException with the offline hint. Error statuses do not throw here
			// and are judged from the body.
			resp = await http.PostAsync(AccountActivationUrl,
				new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
		}
		catch (Exception)
		{
			throw new InvalidOperationException(
				"Keine Verbindung zum Aktivierungsserver. Bitte einmalig mit dem Internet verbinden (WLAN oder mobile Daten).");
		}

		string raw = await resp.Content.ReadAsStringAsync();
		JsonElement root;
		// Clone detaches the element from its JsonDocument so it stays usable; a body that is not
		// JSON reports only the HTTP status.
		try { root = JsonDocument.Parse(raw).RootElement.Clone(); }
		catch { throw new InvalidOperationException($"Aktivierung fehlgeschlagen (HTTP {(int)resp.StatusCode})."); }

		// Success here depends only on "ok" being JSON true, not on the HTTP status.
		if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
		{
			string license = Str(root, "license");
			string signature = Str(root, "signature");
			// The server's license is verified locally for this device before storing, and is
			// saved in the same license/signature shape that VerifyJson reads.
			LicenseInfo info = Verify(license, signature, MyDevice, DateTime.Today);
			if (!info.Valid)
				throw new InvalidOperationException("Die Antwort des Servers ist ungültig: " + info.Error);
			Store(JsonSerializer.Serialize(new Dictionary<string, string?> { ["license"] = license, ["signature"] = signature }));
			return new AccountActivation { Info = info };
		}

		// Paketwahl: mehrere passende Pakete liegen vor.
		if (Str(root, "code") == "choose"
			&& root.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
		{
			// Options without a ref are dropped; if none remain, the code falls through to the
			// error below.
			var options = opts.EnumerateArray().Select(o => (
				Ref: Str(o, "ref"), Title: Str(o, "title"),
				Free: o.TryGetProperty("free", out var fe) && fe.TryGetInt64(out long f) ? f : 0L
			)).Where(o => o.Ref.Length > 0).ToList();
			if (options.Count > 0)
				return new AccountActivation { Options = options, Tokens = tokens, Nonce = nonce };
		}

		// Fehlermeldung des Servers durchreichen.
		string err = Str(root, "error");
		// The server's "error" text is used when present, otherwise the HTTP status.
		throw new InvalidOperationException(err.Length > 0 ? err
			: $"Aktivierung fehlgeschlagen (HTTP {(int)resp.StatusCode}).");
	}

	/// <summary>Aktiviert den Schlüssel am Server, prüft und speichert die Lizenz. Wirft <see cref="InvalidOperationException"/> bei Problemen.</summary>
	public static async Task<LicenseInfo> ActivateAsync(string keyText, string appVersion)
	{
		// Normalizing first lets a malformed key fail immediately, without a network request.
		string key = NormalizeKey(keyText);
		if (key.Length == 0)
			throw new InvalidOperationException("Der Produktschlüssel hat 25 Zeichen (5 Gruppen zu je 5).");

		var body = JsonSerializer.Serialize(new Dictionary<string, string?>
		{
			["key"] = key,
			["device"] = MyDevice,
			["device_name"] = Platform.Current.DeviceName,
			["product"] = Product,
			["version"] = appVersion
		});

		using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		HttpResponseMessage resp;
		try
		{
			resp = await http.PostAsync(ActivationUrl, new StringContent(body, Encoding.UTF8, "application/json"));
		}
		catch (Exception)
		{
			throw new InvalidOperationException(
				"Keine Verbindung zum Aktivierungsserver. Bitte einmalig mit dem Internet verbinden (WLAN oder mobile Daten).");
		}

		string raw = await resp.Content.ReadAsStringAsync();
		JsonElement root;
		try { root = JsonDocument.Parse(raw).RootElement; }
		catch { throw new InvalidOperationException($"Aktivierung fehlgeschlagen (HTTP {(int)resp.StatusCode})."); }

		// Fails on a non-success status, a missing "ok", or "ok" false, preferring the server's
		// "error" text over the status message.
		if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
		{
			string? err = root.TryGetProperty("error", out var e) ? e.GetString() : $"Aktivierung fehlgeschlagen (HTTP {(int)resp.StatusCode}).";
			throw new InvalidOperationException(err);
		}

		string license = root.GetProperty("license").GetString() ?? "";
		string signature = root.GetProperty("signature").GetString() ?? "";

		// Eigene Gegenprüfung: nur speichern, was wirklich gültig signiert ist.
		LicenseInfo info = Verify(license, signature, MyDevice, DateTime.Today);
		if (!info.Valid)
			throw new InvalidOperationException("Die Antwort des Servers ist ungültig: " + info.Error);

		// Stored in the license/signature shape that VerifyJson and Current read back.
		Store(JsonSerializer.Serialize(new Dictionary<string, string?> { ["license"] = license, ["signature"] = signature }));
		return info;
	}

	/// <summary>Als string lesen, fehlende Felder geben "".</summary>
	internal static string Str(JsonElement e, string name)
		=> e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
}
