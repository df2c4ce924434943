// Stand-in for NetSparkle's NetSparkleUpdater.SignatureVerifiers.Ed25519Checker (package
// NetSparkleUpdater.SparkleUpdater, not served here). Only the constructor and VerifySignature(string, byte[])
// that EDF Studio calls; the Ed25519 verification is real and handed on to BouncyCastle.Cryptography.
using NetSparkleUpdater.Enums;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>Checks Base64 Ed25519 signatures against a Base64 Ed25519 public key.</summary>
public class Ed25519Checker
{
    private readonly Ed25519PublicKeyParameters? _publicKey;

    /// <summary>
    /// Reads the Base64 public key from <paramref name="publicKey"/>, or from
    /// <paramref name="publicKeyFile"/> when no key text is given. A key that is not Base64 throws
    /// <see cref="FormatException"/>; one that is not a 32-byte Ed25519 key throws
    /// <see cref="ArgumentException"/>. The mode has one member here, and the chunk settings concern
    /// file checks, which this stand-in does not offer; they are accepted and not used.
    /// </summary>
    public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = null, bool readFileBeingVerifiedInChunks = false, int chunkSize = 26214400)
    {
        if (string.IsNullOrWhiteSpace(publicKey) && !string.IsNullOrWhiteSpace(publicKeyFile) && File.Exists(publicKeyFile))
            publicKey = File.ReadAllText(publicKeyFile);
        if (!string.IsNullOrWhiteSpace(publicKey))
            _publicKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey.Trim()));
    }

    /// <summary>
    /// Verifies a Base64 Ed25519 signature over <paramref name="dataToVerify"/>. A signature that is
    /// not Base64 throws <see cref="FormatException"/>; a missing key or a wrong signature is
    /// <see cref="ValidationResult.Invalid"/>.
    /// </summary>
    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(dataToVerify);
        if (_publicKey is null)
            return ValidationResult.Invalid;

        var signatureBytes = Convert.FromBase64String(signature.Trim());
        var verifier = new Ed25519Signer();
        verifier.Init(false, _publicKey);
        verifier.BlockUpdate(dataToVerify, 0, dataToVerify.Length);
        return verifier.VerifySignature(signatureBytes) ? ValidationResult.Valid : ValidationResult.Invalid;
    }
}
