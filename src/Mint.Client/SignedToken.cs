using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mint.Client;

/// <summary>
/// A signed token: base64url(payload JSON) "." base64url(signature), the signature
/// being ECDSA P-256 over SHA-256 of the payload bytes.
/// </summary>
internal static class SignedToken
{
    /// <summary>The payload when the signature matches the public key (base64 SubjectPublicKeyInfo, an "mrk_"-like prefix allowed), else null.</summary>
    internal static JsonElement? Verify(string token, string publicKey)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            byte[] payload = Base64Url.DecodeFromChars(parts[0]);
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey[(publicKey.IndexOf('_') + 1)..]), out _);
            if (!key.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
            {
                return null;
            }
            JsonElement p = JsonSerializer.Deserialize<JsonElement>(payload);
            return p.ValueKind == JsonValueKind.Object ? p : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The string value of a property; null when it is absent or not a string.</summary>
    internal static string? Text(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object
           && payload.TryGetProperty(name, out JsonElement value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
