namespace RalvaNo.Media.Audio;

/// <summary>
/// Fila circular de amostras intercaladas entre a thread do mixer (<see cref="Write"/>) e a do
/// dispositivo (<see cref="Read"/>). Nenhum lado espera: cheia, a escrita descarta as amostras mais
/// antigas; vazia, a leitura completa com silêncio.
/// </summary>
public sealed class OutputRing
{
    private readonly object _gate = new();
    private readonly float[] _data;
    private readonly int _channels;
    private int _read, _count;

    /// <param name="sampleRate">Taxa das amostras.</param>
    /// <param name="blockFrames">Tamanho do bloco que o mixer escreve.</param>
    /// <param name="prefillFrames">Silêncio já enfileirado no início (folga de latência).</param>
    /// <param name="channels">Canais intercalados por quadro.</param>
    public OutputRing(int sampleRate, int blockFrames, int prefillFrames, int channels = 2)
    {
        _channels = Math.Max(1, channels);
        // Holds 8 blocks or 100 ms, whichever is larger: 4800 frames at 48 kHz with 480-frame blocks.
        var capacity = Math.Max(blockFrames * 8, sampleRate / 10);
        _data = new float[capacity * _channels];
        _count = Math.Clamp(prefillFrames, 0, capacity) * _channels;
    }

    public void Write(ReadOnlySpan<float> samples, int frames)
    {
        var n = Math.Min(frames * _channels, samples.Length);
        lock (_gate)
        {
            // A block larger than the whole ring keeps only its newest part.
            if (n > _data.Length) { samples = samples[(n - _data.Length)..n]; n = _data.Length; }
            var over = _count + n - _data.Length;
            if (over > 0)
            {
                // Full: the oldest samples make room, so the latency stays bounded.
                _read = (_read + over) % _data.Length;
                _count -= over;
            }
            var write = (_read + _count) % _data.Length;
            var first = Math.Min(n, _data.Length - write);
            samples[..first].CopyTo(_data.AsSpan(write));
            samples[first..n].CopyTo(_data);
            _count += n;
        }
    }

    /// <summary>Lê <paramref name="frames"/> quadros; o que faltar vira silêncio.</summary>
    /// <returns>Quadros que vieram da fila.</returns>
    public int Read(Span<float> dst, int frames)
    {
        var want = Math.Min(frames * _channels, dst.Length);
        int n;
        lock (_gate)
        {
            n = Math.Min(want, _count);
            var first = Math.Min(n, _data.Length - _read);
            _data.AsSpan(_read, first).CopyTo(dst);
            _data.AsSpan(0, n - first).CopyTo(dst[first..]);
            _read = (_read + n) % _data.Length;
            _count -= n;
        }
        dst[n..want].Clear();
        return n / _channels;
    }
}
