namespace RalvaNo.Media.Audio;

/// <summary>
/// Áudio que chega ao vivo (de uma fonte NDI) para o mixer: os blocos planares recebidos viram
/// estéreo a <see cref="AudioMixer.SampleRate"/> num anel curto. Atraso acima de 200 ms é
/// descartado; depois de faltar áudio, a leitura espera 40 ms acumularem antes de voltar.
/// </summary>
public sealed class LiveAudioFeed : IClipAudio
{
    private const int Rate = AudioMixer.SampleRate;
    private const int Capacity = Rate;            // 1 s of stereo frames
    private const int MaxLatency = Rate / 5;      // 200 ms
    private const int Prime = Rate / 25;          // 40 ms

    private readonly object _gate = new();
    private readonly float[] _ring = new float[Capacity * 2];
    private int _read, _count;
    private bool _primed;
    // Linear resampling state: the input position carried into the next block (in [-1, 0)) and
    // the last input frame, which stands at position -1.
    private double _phase = -1;
    private float _lastL, _lastR;

    public float Gain { get; set; } = 1f;
    public float Peak { get; private set; }

    public int Read(float[] dst, int frames)
    {
        var n = 0;
        lock (_gate)
        {
            if (!_primed && _count >= Prime) _primed = true;
            if (_primed)
            {
                n = Math.Min(frames, _count);
                for (var i = 0; i < n; i++)
                {
                    dst[2 * i] = _ring[2 * _read];
                    dst[2 * i + 1] = _ring[2 * _read + 1];
                    _read = (_read + 1) % Capacity;
                }
                _count -= n;
                if (_count == 0) _primed = false;
            }
        }
        var peak = 0f;
        for (var i = 0; i < n * 2; i++) peak = Math.Max(peak, Math.Abs(dst[i]));
        Array.Clear(dst, n * 2, (frames - n) * 2);
        Peak = peak;
        return n;
    }

    /// <summary>
    /// Um bloco planar float de 32 bits: canal após canal, <paramref name="channelStride"/> bytes
    /// entre eles. Mono vai para os dois lados; além de dois canais, só os dois primeiros.
    /// </summary>
    internal unsafe void Push(IntPtr data, int channels, int samples, int channelStride, int sampleRate)
    {
        if (data == IntPtr.Zero || channels <= 0 || samples <= 0 || sampleRate <= 0) return;
        var left = (float*)data;
        var right = channels > 1 ? (float*)((byte*)data + channelStride) : left;
        var step = (double)sampleRate / Rate;
        lock (_gate)
        {
            var t = _phase;
            for (; t < samples - 1; t += step)
            {
                var i = (int)Math.Floor(t);
                var f = (float)(t - i);
                float l0 = i < 0 ? _lastL : left[i], r0 = i < 0 ? _lastR : right[i];
                Put(l0 + (left[i + 1] - l0) * f, r0 + (right[i + 1] - r0) * f);
            }
            _phase = t - samples;
            _lastL = left[samples - 1];
            _lastR = right[samples - 1];
        }
    }

    private void Put(float l, float r)
    {
        // Past the latency cap the oldest frame goes, so the feed stays close to live.
        if (_count >= MaxLatency)
        {
            _read = (_read + 1) % Capacity;
            _count--;
        }
        var w = (_read + _count) % Capacity;
        _ring[2 * w] = l;
        _ring[2 * w + 1] = r;
        _count++;
    }
}
