using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Envelope de cada mensagem de texto do sync: o tipo, o número de sequência,
/// o termo, o instante de envio e o corpo em JSON.
/// </summary>
public sealed class SyncEnvelope
{
    public string Type { get; set; } = string.Empty;
    public long Seq { get; set; }
    public long Term { get; set; }
    public double SentAt { get; set; }
    public JsonElement Body { get; set; }

    public T? BodyAs<T>()
    {
        // A missing or null body gives the default value and does not throw.
        return Body.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? default
            : JsonSerializer.Deserialize<T>(Body, SyncJson.Options);
    }

    public static byte[] Encode<T>(string type, long seq, long term, double sentAt, T body)
    {
        var envelope = new Outgoing<T>
        {
            Type = type,
            Seq = seq,
            Term = term,
            SentAt = sentAt,
            Body = body,
        };
        return SyncJson.Serialize(envelope);
    }

    public static SyncEnvelope Decode(ReadOnlySpan<byte> utf8)
    {
        return SyncJson.Deserialize<SyncEnvelope>(utf8) ?? throw new InvalidDataException("Mensagem vazia.");
    }

    /// <summary>
    /// Generic so the body is written with its own type and not as JsonElement.
    /// </summary>
    private sealed class Outgoing<T>
    {
        public string Type { get; set; } = string.Empty;
        public long Seq { get; set; }
        public long Term { get; set; }
        public double SentAt { get; set; }
        public T Body { get; set; } = default!;
    }
}
