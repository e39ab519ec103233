/*
 * Packs licence data into a signed document: the data is serialized to UTF-8 JSON, signed with
 * ECDSA over SHA-256, and the bytes and the signature are both stored as Base64. Verification
 * decodes the same bytes, checks the signature against a public PEM key and only then deserializes
 * them, so the indented formatting of the outer file never affects the check.
 */
namespace Meltavo.VzPlan.Core.Licensing;

/// <summary><c>.vzlic</c>-Dokument: Lizenzdaten mit ECDSA-Signatur über die JSON-Bytes.</summary>
public sealed record LicenseFile(string Payload, string Signature)
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Signiert Lizenzdaten.</summary>
    public static LicenseFile Sign(LicenseData data, string privateKeyPem)
    {
        // These exact bytes are signed and stored, so Verify checks the same bytes rather than a
        // re-serialized copy.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data);
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var sig = key.SignData(bytes, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return new LicenseFile(Convert.ToBase64String(bytes), Convert.ToBase64String(sig));
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);

    public static LicenseFile? FromJson(string json)
    {
        // Malformed JSON yields null instead of an exception.
        try { return System.Text.Json.JsonSerializer.Deserialize<LicenseFile>(json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Prüft die Signatur; liefert die Lizenzdaten oder <c>null</c> bei ungültiger Signatur/unbrauchbarem Key.</summary>
    public LicenseData? Verify(string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(Payload);
            var sig = Convert.FromBase64String(Signature);
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(bytes, sig, System.Security.Cryptography.HashAlgorithmName.SHA256)
                ? System.Text.Json.JsonSerializer.Deserialize<LicenseData>(System.Text.Encoding.UTF8.GetString(bytes))
                : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            // Bad Base64, a cryptographic failure or unreadable JSON end here as null, just like a
            // mismatched signature.
            return null;
        }
    }

    /// <summary>Erzeugt ein neues P-256-Schlüsselpaar (PKCS#8 / SPKI, PEM).</summary>
    public static (string PrivatePem, string PublicPem) CreateKeyPair()
    {
        // The private PEM fits Sign and the public PEM fits Verify.
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }
}
