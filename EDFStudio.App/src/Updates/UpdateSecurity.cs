/*
 * Checks update authenticity in two independent ways. A detached signature on feed or download
 * content is tried against each trusted Ed25519 public key, and the matching key's id is reported.
 * A signing certificate is accepted only when Windows trust, an optional timestamp, required
 * extended key usages and an exact publisher name all hold.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;
namespace EDFStudio.App.Updates;
/// Verifies NetSparkle's Ed25519 Base64 feed/binary signatures with a trusted public key.
public sealed class NetSparkleEd25519FeedSignatureVerifier : IUpdateFeedSignatureVerifier
{
    private readonly IReadOnlyDictionary<string, string> _trustedKeys;
    public NetSparkleEd25519FeedSignatureVerifier(IReadOnlyDictionary<string, string> trustedKeys) => _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
    public bool TryVerify(byte[] content, byte[] detachedSignature, out string keyId)
    {
        keyId = string.Empty;
        // The signature bytes are read as UTF-8 text; empty or whitespace-only input fails before
        // any key is tried, leaving keyId empty.
        if (Encoding.UTF8.GetString(detachedSignature).Trim() is not { Length: >0 } signature) return false;
        // Keys are tried in dictionary order and the first valid match wins; a malformed key or
        // signature only skips that candidate.
        foreach (var (candidateId,publicKey) in _trustedKeys) try { if (new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, publicKey, null, false, 26214400).VerifySignature(signature, content) == ValidationResult.Valid) { keyId=candidateId; return true; } } catch (Exception ex) when (ex is FormatException or ArgumentException) { }
        return false;
    }
}
public sealed class AuthenticodePublisherIdentityVerifier
{
    private readonly AuthenticodePublisherIdentity _expected;
    public AuthenticodePublisherIdentityVerifier(AuthenticodePublisherIdentity expected) => _expected=expected;
    public bool Verify(X509Certificate2 certificate, bool windowsTrustValid, bool hasTimestamp)
    {
        // An empty DurableIdentityEkus list or a blank expected name rejects every certificate.
        if (!windowsTrustValid || _expected.RequireTimestamp && !hasTimestamp || _expected.DurableIdentityEkus.Count == 0 || string.IsNullOrWhiteSpace(_expected.ExpectedPublisherName)) return false;
        var usages = EnhancedKeyUsages(certificate);
        // The code-signing EKU, a second fixed EKU and at least one configured durable EKU must
        // all be present.
        if (!usages.Contains("1.3.6.1.5.5.7.3.3") || !usages.Contains("1.3.6.1.4.1.311.97.1.0") || !_expected.DurableIdentityEkus.Any(usages.Contains)) return false;
        // Ordinal, case-sensitive comparison; only the certificate's name is trimmed.
        return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName,false).Trim(),_expected.ExpectedPublisherName, StringComparison.Ordinal);
    }
    private static IReadOnlySet<string> EnhancedKeyUsages(X509Certificate2 certificate)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        // Only extensions with the EKU OID are read, and an untyped one is re-parsed; any parse
        // failure returns an empty set, so Verify fails.
        foreach (var extension in certificate.Extensions) if (extension.Oid?.Value is "2.5.29.37") try { foreach (var usage in (extension as X509EnhancedKeyUsageExtension ?? new X509EnhancedKeyUsageExtension(extension, extension.Critical)).EnhancedKeyUsages) if (!string.IsNullOrWhiteSpace(usage.Value)) values.Add(usage.Value); } catch (CryptographicException) { return new HashSet<string>(); }
        return values;
    }
}
