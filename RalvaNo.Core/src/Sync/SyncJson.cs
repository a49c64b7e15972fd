/*
 * Wraps System.Text.Json with one shared options object, so serializing, parsing and cloning
 * through these helpers all use the same enum-string and null-omitting rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalvaNo.Core.Sync;

/// <summary>The protocol's serializer options: enums as strings, null fields omitted.</summary>
public static class SyncJson
{
    /// <summary>
    /// Named float literals let NaN and Infinity be written and read as strings instead of
    /// throwing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
    public static string SerializeString<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8) => JsonSerializer.Deserialize<T>(utf8, Options);
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>
    /// A deep copy by UTF-8 round trip, so only members the serializer writes survive the copy.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}
