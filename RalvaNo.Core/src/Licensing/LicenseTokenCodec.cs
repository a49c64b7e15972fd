using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalvaNo.Core.Licensing;

/// <summary>
/// Token de licença: base64url(JSON do payload) + "." + base64url(assinatura ECDSA P-256/SHA-256
/// dos bytes do JSON, no formato r||s). Só o servidor assina; aqui apenas se verifica.
/// </summary>
public static class LicenseTokenCodec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ECDsa LoadPublicKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    /// <summary>Payload do token, ou null quando o formato ou a assinatura não conferem.</summary>
    public static LicensePayload? Verify(string token, ECDsa publicKey)
    {
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var data = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            if (!publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<LicensePayload>(data, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
