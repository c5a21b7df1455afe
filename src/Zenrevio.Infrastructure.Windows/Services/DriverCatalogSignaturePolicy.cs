/*
 * Signs and verifies driver catalog manifests with ECDSA over SHA-256. Both operations work on the
 * same payload built from the manifest fields without the signature, so signer and verifier must
 * produce identical bytes. Verify returns false, rather than throwing, for a missing signature or
 * key, bad PEM or bad base64.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenrevio.Infrastructure.Windows.Services;

public static class DriverCatalogSignaturePolicy
{
    public static string Sign(Domain.Models.DriverCatalogManifest manifest, ECDsa signer)
    {
        ArgumentNullException.ThrowIfNull(signer);
        return Convert.ToBase64String(signer.SignData(CreateSigningPayload(manifest), HashAlgorithmName.SHA256));
    }

    public static bool Verify(Domain.Models.DriverCatalogManifest manifest, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(manifest.Signature) || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        try
        {
            using ECDsa verifier = ECDsa.Create();
            // The public key is parsed again on every call.
            verifier.ImportFromPem(publicKeyPem);
            return verifier.VerifyData(
                CreateSigningPayload(manifest),
                Convert.FromBase64String(manifest.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    public static byte[] CreateSigningPayload(Domain.Models.DriverCatalogManifest manifest)
    {
        // The field order, the invariant culture, the UTC round-trip timestamp and the upper-cased
        // hashes fix the exact bytes, so hex case cannot change the result. Changing any of these
        // invalidates every existing signature.
        string[] fields =
        [
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.CatalogVersion,
            manifest.CreatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            manifest.MinimumAppVersion,
            manifest.EntryCount.ToString(CultureInfo.InvariantCulture),
            manifest.CompressedSize.ToString(CultureInfo.InvariantCulture),
            manifest.Sha256.ToUpperInvariant(),
            manifest.UncompressedSha256.ToUpperInvariant()
        ];
        string payload = string.Join('\n', fields);
        return Encoding.UTF8.GetBytes(payload);
    }
}
