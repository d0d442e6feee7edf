using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaTia.Core.Updates
{
    /// <summary>
    /// Bindet die Prüfung der Update-Liste an einen im Programm festen öffentlichen Schlüssel:
    /// Die Manifest-Datei wird vom Update-Server signiert (der private Schlüssel liegt nur auf
    /// dem Server). RalsaTia prüft die Signatur gegen den hier hinterlegten öffentlichen
    /// Schlüssel – andernfalls wird das Update abgelehnt.
    ///   Schlüssel     : ECDSA P-256 / SHA-256
    ///   Signatur-URL  : {url} + ".sig"
    ///   Signaturformat: base64, ASN.1/DER-Objekt
    ///   Prüfablauf    : Abruf → .sig → prüfen → verwenden (hart fehlschlagend)
    /// </summary>
    public static class ManifestSignature
    {
        /// <summary>
        /// Öffentlicher Schlüssel (ECDSA P-256) zur Prüfung der Manifest-Signatur im PEM-Format.
        /// Die Signatur deckt die rohen Bytes der Manifest-Datei ab.
        /// </summary>
        public const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\n" +
            "RwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n" +
            "-----END PUBLIC KEY-----";

        public static bool Verify(ReadOnlySpan<byte> manifest, string signatureBase64, string publicKeyPem = PublicKeyPem)
        {
            // A missing signature yields a plain false, not an exception.
            if (string.IsNullOrWhiteSpace(signatureBase64))
                return false;
            byte[] sig;
            try
            {
                sig = Convert.FromBase64String(signatureBase64.Trim());
            }
            catch (FormatException)
            {
                return false;
            }
            // ECDSA P-256: DER-Signatur ~70–72 Bytes. Alles deutlich darunter oder darüber
            // verwerfen.
            if (sig.Length < 8 || sig.Length > 80)
                return false;
            try
            {
                using ECDsa dsa = ECDsa.Create();
                dsa.ImportFromPem(publicKeyPem);
                // Rejects a key of another curve size passed in as PEM, so only a 256-bit key is
                // accepted.
                if (dsa.KeySize != 256)
                    return false;
                // The signature must be a DER sequence; a raw 64-byte r||s signature does not
                // verify in this format.
                return dsa.VerifyData(manifest, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lädt Manifest plus Signatur ({url}.sig) und gibt den verifizierten Manifest-Text zurück;
        /// wirft <see cref="InvalidDataException"/>, wenn die Signatur fehlt oder ungültig ist,
        /// sodass der Aufrufer hart abbrechen kann. Das Manifest wird roh (Bytes) verifiziert.
        /// </summary>
        public static async Task<string> FetchVerifiedAsync(HttpClient http, string url,
                                                             CancellationToken ct = default)
        {
            byte[] manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);
            string sigBase64;
            try
            {
                byte[] sig = await GetBytesAsync(http, url + ".sig", ct).ConfigureAwait(false);
                // Non-ASCII bytes decode to '?', which Base64 parsing in Verify then rejects.
                sigBase64 = Encoding.ASCII.GetString(sig);
            }
            catch (HttpRequestException ex)
            {
                // Only a failed request for the .sig file, such as a 404 status, counts as
                // unsigned. Cancellation and failures on the manifest itself propagate unchanged.
                throw new InvalidDataException("Die Update-Liste ist nicht signiert – Update abgelehnt.", ex);
            }
            // Verification runs on the exact downloaded bytes, and decoding to text happens only
            // afterwards. A decode and re-encode could alter the bytes, for example a BOM, and
            // break the signature.
            if (!Verify(manifest, sigBase64, PublicKeyPem))
                throw new InvalidDataException("Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
            return Encoding.UTF8.GetString(manifest);
        }

        private static async Task<byte[]> GetBytesAsync(HttpClient http, string url, CancellationToken ct)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            // Bypasses caches so that manifest and signature are fetched fresh and stay a matching
            // pair.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Manifest und Signatur sind sehr kleine Dateien; harte Obergrenze gegen
            // eine übergroße Antwort.
            if (response.Content.Headers.ContentLength is long len && len > 8L * 1024L * 1024L)
                throw new InvalidDataException("Update-Liste zu groß.");
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }
}
