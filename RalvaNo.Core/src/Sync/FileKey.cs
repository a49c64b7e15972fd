using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Identifica um arquivo pelo conteúdo: arquivos de até 4 MB entram inteiros;
/// nos maiores, o primeiro e o último megabyte e três amostras de 256 KB (em um
/// quarto, na metade e em três quartos). O tamanho exato também entra no hash,
/// então mover ou renomear um arquivo não muda a chave, e arquivos de tamanhos
/// diferentes nunca têm a mesma chave.
/// </summary>
public static class FileKey
{
    /// <summary>
    /// The prefix is part of every key, so keys made by a different scheme can never equal these.
    /// </summary>
    public const string Prefix = "q1-";
    private const long Small = 4L * 1024 * 1024;
    private const int Edge = 1024 * 1024;
    private const int Mid = 256 * 1024;

    /// <summary>
    /// Example: size 100 MB gives regions at 0, 25 MB−128 KB, 50 MB−128 KB, 75 MB−128 KB and 99 MB,
    /// each inside the file.
    /// </summary>
    public static List<(long Offset, int Length)> Regions(long size)
    {
        if (size <= Small)
        {
            // The cast is safe because size is at most 4 MB here; size 0 gives one empty region.
            return [(0, (int)size)];
        }
        return
        [
            (0, Edge),
            (size / 4 - Mid / 2, Mid),
            (size / 2 - Mid / 2, Mid),
            (3 * (size / 4) - Mid / 2, Mid),
            (size - Edge, Edge),
        ];
    }

    public static string Compute(Stream stream, long size)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The fixed tag and the size come before any content, so two files with equal sampled
        // bytes but different sizes still get different keys.
        hash.AppendData("PJTQ1"u8);
        Span<byte> sizeBytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(sizeBytes, size);
        hash.AppendData(sizeBytes);
        var buffer = new byte[Edge];
        foreach (var (offset, length) in Regions(size))
        {
            stream.Seek(offset, SeekOrigin.Begin);
            var left = length;
            while (left > 0)
            {
                // A read may return fewer bytes than asked for, so the loop continues until the
                // whole region is read.
                var n = stream.Read(buffer, 0, Math.Min(buffer.Length, left));
                if (n <= 0)
                {
                    // Raised when the stream ends before the size that was given, for example when
                    // the file shrank while it was being read.
                    throw new EndOfStreamException("Arquivo menor que o esperado.");
                }
                hash.AppendData(buffer, 0, n);
                left -= n;
            }
        }
        var digest = hash.GetHashAndReset();
        // Only the first 16 bytes of the digest are kept, giving 32 lowercase hex characters after
        // the prefix.
        return Prefix + Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }

    public static string Compute(string path)
    {
        // The file may be open for writing or deletion in another program; the read itself uses
        // Seek on a few regions.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 64 * 1024, FileOptions.RandomAccess);
        return Compute(stream, stream.Length);
    }
}
