/*
 * Checks that a server-issued lease envelope was signed by one of a configured set of ECDSA P-256
 * public keys, chosen by the envelope's KeyId, and only then decodes its JSON payload. Keys are
 * checked for 32-byte X and Y coordinates and copied into a private dictionary at construction, so
 * later changes to the caller's arrays do not affect verification. TryVerifyAndDecode runs a fixed
 * order of checks and reports the first failure as text instead of throwing. A testing helper
 * builds envelopes with the same serialization and SHA-256 signing, so the two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Serialization;

namespace RevitOps.Licensing;

/// <summary>
/// Verifies RevitOps license lease envelopes against bundled ECDSA P-256 public keys.
///
/// Envelope shape:
///   { "KeyId": "...", "PayloadBase64": "<Base64 JSON>", "SignatureBase64": "<Base64 ECDSA signature>" }
///
/// The signature is computed with SHA-256 over the UTF-8 JSON bytes of the payload
/// (RevitOpsJsonContext.Default.LicenseLeasePayload).
/// </summary>
public sealed class LeaseSignatureVerifier
{
    /// <summary>
    /// Envelopes must carry exactly this string, compared ordinally, to be checked against the
    /// built-in key.
    /// </summary>
    public const string DefaultProductionKeyId = "revitops-2026-prod-1";

    /// <summary>
    /// Production Q (X||Y) for key revitops-2026-prod-1.
    /// </summary>
    private static readonly byte[] DefaultProductionPublicKeyX = Convert.FromBase64String(
        "h3jqsPX7aPkGEgR8GEt5pyiTBi03fSc4SPKzixHKBgI=");

    /// <summary>
    /// Both coordinates are decoded once, when the type is first used; their lengths are checked
    /// only when CreateP256PublicParameters runs.
    /// </summary>
    private static readonly byte[] DefaultProductionPublicKeyY = Convert.FromBase64String(
        "7fzGGP1zW4A+7adA2bYW+fj5AdG3sCir6kpCzWbmoa4=");

    /// <summary>
    /// Ordinal comparison makes key IDs case-sensitive; the values are private copies of the
    /// supplied parameters.
    /// </summary>
    private readonly Dictionary<string, ECParameters> _trustedPublicKeys;

    public LeaseSignatureVerifier()
        : this(CreateDefaultPublicKeyRing())
    {
    }

    /// <summary>
    /// Builds a one-key ring. A null keyId makes the dictionary indexer throw ArgumentNullException
    /// before the main constructor runs.
    /// </summary>
    public LeaseSignatureVerifier(string keyId, ECParameters publicKeyParameters)
        : this(new Dictionary<string, ECParameters>(StringComparer.Ordinal)
        {
            [keyId] = ClonePublicParameters(publicKeyParameters)
        })
    {
    }

    /// <summary>
    /// The source dictionary's comparer is ignored because entries are re-added under ordinal
    /// comparison. Null, empty or whitespace-keyed input throws.
    /// </summary>
    public LeaseSignatureVerifier(IReadOnlyDictionary<string, ECParameters> trustedPublicKeys)
    {
        if (trustedPublicKeys is null || trustedPublicKeys.Count == 0)
        {
            throw new ArgumentException(
                "At least one trusted ECDSA P-256 public key must be configured.",
                nameof(trustedPublicKeys));
        }

        _trustedPublicKeys = new Dictionary<string, ECParameters>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, ECParameters> entry in trustedPublicKeys)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                throw new ArgumentException("Public key ID cannot be null or whitespace.", nameof(trustedPublicKeys));
            }

            // Each value is replaced by a validated copy whose curve is forced to P-256, whatever
            // Curve the caller supplied.
            _trustedPublicKeys[entry.Key] = ClonePublicParameters(entry.Value);
        }
    }

    /// <summary>
    /// Returns a new dictionary on each call, and the constructor copies it again.
    /// </summary>
    public static IReadOnlyDictionary<string, ECParameters> CreateDefaultPublicKeyRing()
    {
        ECParameters productionKey = CreateP256PublicParameters(DefaultProductionPublicKeyX, DefaultProductionPublicKeyY);
        return new Dictionary<string, ECParameters>(StringComparer.Ordinal)
        {
            [DefaultProductionKeyId] = productionKey
        };
    }

    /// <summary>
    /// Only the lengths are checked here; whether the point lies on the curve is not. The arrays
    /// are cloned so the caller can reuse them.
    /// </summary>
    public static ECParameters CreateP256PublicParameters(byte[] x, byte[] y)
    {
        if (x is null || x.Length != 32)
        {
            throw new ArgumentException("ECDSA P-256 Q.X coordinate must be exactly 32 bytes.", nameof(x));
        }

        if (y is null || y.Length != 32)
        {
            throw new ArgumentException("ECDSA P-256 Q.Y coordinate must be exactly 32 bytes.", nameof(y));
        }

        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = (byte[])x.Clone(),
                Y = (byte[])y.Clone()
            }
        };
    }

    /// <summary>
    /// Exports the public part only. A key whose coordinates are not 32 bytes, such as a P-384 key
    /// with 48, is rejected by ClonePublicParameters.
    /// </summary>
    public static ECParameters ExportPublicParameters(ECDsa key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        return ClonePublicParameters(key.ExportParameters(false));
    }

    /// <summary>
    /// Checks run in this order: envelope present, fields non-blank, key ID known, Base64 valid,
    /// bytes non-empty, signature valid, JSON parses, inner KeyId matches, machine hash present.
    /// The signature is verified over the decoded bytes before any parsing.
    /// </summary>
    public bool TryVerifyAndDecode(
        SignedLicenseLease? signedLease,
        out LicenseLeasePayload? payload,
        out string? failureReason)
    {
        // Resets both outputs so that every false return leaves payload null.
        payload = null;
        failureReason = null;

        if (signedLease is null)
        {
            failureReason = "Signed lease is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(signedLease.KeyId)
            || string.IsNullOrWhiteSpace(signedLease.PayloadBase64)
            || string.IsNullOrWhiteSpace(signedLease.SignatureBase64))
        {
            failureReason = "Signed lease is missing required fields.";
            return false;
        }

        if (!_trustedPublicKeys.TryGetValue(signedLease.KeyId, out ECParameters trustedParameters))
        {
            failureReason = $"Unknown license signing key ID '{signedLease.KeyId}'.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(signedLease.PayloadBase64);
            signatureBytes = Convert.FromBase64String(signedLease.SignatureBase64);
        }
        catch (FormatException)
        {
            failureReason = "Signed lease payload or signature is not valid Base64.";
            return false;
        }

        // Catches fields that are non-blank yet decode to zero bytes.
        if (payloadBytes.Length == 0 || signatureBytes.Length == 0)
        {
            failureReason = "Signed lease payload or signature is empty.";
            return false;
        }

        try
        {
            using ECDsa ecdsa = ECDsa.Create(trustedParameters);
            // VerifyData hashes payloadBytes with SHA-256 and, by default, expects an IEEE P1363
            // signature of r followed by s, which is 64 bytes for P-256. A DER-encoded signature
            // returns false.
            bool signatureValid = ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256);

            if (!signatureValid)
            {
                failureReason = "License lease cryptographic signature verification failed.";
                return false;
            }
        }
        catch (CryptographicException)
        {
            // Also covers ECDsa.Create rejecting the stored parameters.
            failureReason = "License lease cryptographic signature verification threw an error.";
            return false;
        }

        LicenseLeasePayload? decoded;
        try
        {
            // Parses exactly the bytes that were verified, not a re-encoding of them.
            decoded = JsonSerializer.Deserialize(
                payloadBytes,
                RevitOpsJsonContext.Default.LicenseLeasePayload);
        }
        catch (JsonException)
        {
            failureReason = "Signed license payload JSON could not be deserialized.";
            return false;
        }

        if (decoded is null)
        {
            failureReason = "Signed license payload deserialized to null.";
            return false;
        }

        // Requiring the signed payload to repeat the envelope's KeyId means the unsigned envelope
        // field is also covered by the signature.
        if (!string.Equals(decoded.KeyId, signedLease.KeyId, StringComparison.Ordinal))
        {
            failureReason = "Signed license payload KeyId does not match envelope KeyId.";
            return false;
        }

        // Only the presence of the machine hash is checked here, not its value.
        if (string.IsNullOrWhiteSpace(decoded.MachineHash))
        {
            failureReason = "Signed license payload is missing machine hash binding.";
            return false;
        }

        payload = decoded;
        return true;
    }

    /// <summary>
    /// Creates a signed envelope for tests.
    /// </summary>
    public static SignedLicenseLease CreateSignedLeaseForTesting(
        LicenseLeasePayload payload,
        ECDsa privateKey,
        string keyId)
    {
        if (payload is null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        if (privateKey is null)
        {
            throw new ArgumentNullException(nameof(privateKey));
        }

        if (string.IsNullOrWhiteSpace(keyId))
        {
            throw new ArgumentException("Key ID cannot be null or whitespace.", nameof(keyId));
        }

        // The with-expression copies the payload with KeyId set to the envelope's ID, so the
        // result passes the KeyId match in TryVerifyAndDecode.
        LicenseLeasePayload bound = payload with { KeyId = keyId };
        byte[] payloadBytes = JsonSerializer.SerializeToUtf8Bytes(
            bound,
            RevitOpsJsonContext.Default.LicenseLeasePayload);

        byte[] signatureBytes = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256);

        return new SignedLicenseLease(
            PayloadBase64: Convert.ToBase64String(payloadBytes),
            SignatureBase64: Convert.ToBase64String(signatureBytes),
            KeyId: keyId);
    }

    /// <summary>
    /// Copies only Q and sets Curve to P-256, so a private D value is never carried into the key
    /// ring.
    /// </summary>
    private static ECParameters ClonePublicParameters(ECParameters parameters)
    {
        if (parameters.Q.X is null || parameters.Q.X.Length != 32
            || parameters.Q.Y is null || parameters.Q.Y.Length != 32)
        {
            throw new ArgumentException(
                "ECDSA P-256 public key must provide 32-byte Q.X and Q.Y coordinates.");
        }

        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = (byte[])parameters.Q.X.Clone(),
                Y = (byte[])parameters.Q.Y.Clone()
            }
        };
    }
}
