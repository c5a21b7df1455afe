/*
 * Checks a downloaded, Brotli-compressed driver catalog against its manifest and returns the
 * expanded bytes. Before any decompression it checks the schema version, the size bounds, the
 * length recorded in the manifest, the SHA-256 of the compressed bytes and the manifest signature
 * from DriverCatalogSignaturePolicy. It then decompresses in chunks under a running size cap and
 * checks the expanded bytes against a second manifest hash. Stream and argument errors from
 * decompression are rewrapped, so callers only have to catch InvalidDataException.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public static class DriverCatalogArchivePolicy
{
    public const int SupportedSchemaVersion = 1;
    public const int MaximumCompressedBytes = 64 * 1024 * 1024;
    public const int MaximumUncompressedBytes = 256 * 1024 * 1024;

    public static async Task<byte[]> ValidateAndDecompressAsync(
        DriverCatalogManifest manifest,
        byte[] compressedCatalog,
        string publicKeyPem,
        int maximumUncompressedBytes = MaximumUncompressedBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(compressedCatalog);

        // The signed payload includes CompressedSize and Sha256, so these checks together bind the
        // downloaded bytes to a manifest that carries a valid signature. The checks short-circuit
        // from the cheapest to the most expensive.
        if (manifest.SchemaVersion != SupportedSchemaVersion ||
            compressedCatalog.Length == 0 ||
            compressedCatalog.Length > MaximumCompressedBytes ||
            compressedCatalog.Length != manifest.CompressedSize ||
            maximumUncompressedBytes <= 0 ||
            !HasExpectedHash(compressedCatalog, manifest.Sha256) ||
            !DriverCatalogSignaturePolicy.Verify(manifest, publicKeyPem))
        {
            throw new InvalidDataException("The driver catalog failed integrity validation.");
        }

        try
        {
            await using MemoryStream input = new(compressedCatalog, writable: false);
            await using BrotliStream brotli = new(input, CompressionMode.Decompress);
            // Capping the initial capacity at 1 MiB means a 256 MiB limit does not allocate 256
            // MiB before any data has arrived.
            await using MemoryStream output = new(
                capacity: Math.Min(maximumUncompressedBytes, 1024 * 1024));
            byte[] buffer = new byte[81920];
            while (true)
            {
                int read = await brotli.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                // The limit is tested before each write, so the buffer never grows past it. For
                // example, with a limit of 100, 90 bytes already written and a read of 20, the
                // total is 110 and the method throws.
                if (output.Length + read > maximumUncompressedBytes)
                {
                    throw new InvalidDataException("The expanded driver catalog exceeds the safety limit.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }

            byte[] catalog = output.ToArray();
            if (!HasExpectedHash(catalog, manifest.UncompressedSha256))
            {
                throw new InvalidDataException("The expanded driver catalog failed integrity validation.");
            }

            return catalog;
        }
        catch (InvalidDataException)
        {
            // Lets the size-limit and hash failures above pass out unchanged.
            throw;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            throw new InvalidDataException("The compressed driver catalog is invalid.", exception);
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the expected value is missing, is not 64 characters
    /// (32 bytes of SHA-256) or is not valid hex.
    /// </summary>
    private static bool HasExpectedHash(byte[] content, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || expectedHex.Length != 64)
        {
            return false;
        }

        try
        {
            byte[] expected = Convert.FromHexString(expectedHex);
            byte[] actual = SHA256.HashData(content);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
