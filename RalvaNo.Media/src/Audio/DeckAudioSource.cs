namespace RalvaNo.Media.Audio;

/// <summary>
/// O áudio dos clipes do switcher para o mixer: soma os clipes no ar, cada um com o seu
/// <see cref="IClipAudio.Gain"/>, e monta ao mesmo tempo o bloco do SOLO com os ganhos próprios.
/// Cada clipe é lido uma vez por bloco; os do preview também, para que acompanhem o tempo
/// mesmo sem serem ouvidos.
/// </summary>
public sealed class DeckAudioSource : IMixerSource
{
    private volatile IClipAudio[] _program = [];
    private volatile IClipAudio[] _preview = [];
    private volatile (IClipAudio Feed, float Gain)[] _solo = [];
    private float[] _clip = [], _mix = [], _soloMix = [];
    private readonly List<IClipAudio> _read = [];
    private bool _pulled, _soloHas;

    /// <summary>Os clipes no ar e os do preview (estes só são drenados).</summary>
    public void SetDecoders(IEnumerable<IClipAudio> program, IEnumerable<IClipAudio> preview)
    {
        var onAir = program.Distinct().ToArray();
        _preview = preview.Distinct().Where(p => !onAir.Contains(p)).ToArray();
        _program = onAir;
    }

    /// <summary>O que o SOLO ouve: cada áudio com o seu ganho; vazio desliga.</summary>
    public void SetSolo(IReadOnlyList<(IClipAudio, float)> feeds) => _solo = [.. feeds];

    /// <summary>O bloco do programa (estéreo); o bloco do SOLO fica para <see cref="TakeSolo"/>.</summary>
    public void Read(float[] dst, int frames)
    {
        Pull(frames);
        Array.Copy(_mix, dst, frames * 2);
    }

    /// <summary>Entrega o bloco do SOLO montado junto com o último bloco do programa.</summary>
    /// <returns>false quando não há nada em SOLO.</returns>
    public bool TakeSolo(float[] dst, int frames)
    {
        // Without a program read in this block (no program input), the clips are pulled here.
        if (!_pulled) Pull(frames);
        _pulled = false;
        if (!_soloHas) return false;
        Array.Copy(_soloMix, dst, frames * 2);
        return true;
    }

    private void Pull(int frames)
    {
        var n = frames * 2;
        if (_mix.Length < n) { _clip = new float[n]; _mix = new float[n]; _soloMix = new float[n]; }
        Array.Clear(_mix, 0, n);
        Array.Clear(_soloMix, 0, n);
        IClipAudio[] program = _program, preview = _preview;
        var solo = _solo;
        _read.Clear();
        _read.AddRange(program);
        _read.AddRange(preview);
        foreach (var (feed, _) in solo) if (!_read.Contains(feed)) _read.Add(feed);
        foreach (var clip in _read)
        {
            try
            {
                clip.Read(_clip, frames);
                if (Array.IndexOf(program, clip) >= 0) Add(_mix, clip.Gain, n);
                foreach (var (feed, gain) in solo) if (ReferenceEquals(feed, clip)) Add(_soloMix, gain, n);
            }
            catch
            {
                // one broken clip must not silence the others
            }
        }
        _soloHas = solo.Length > 0;
        _pulled = true;
    }

    private void Add(float[] into, float gain, int n)
    {
        if (!(gain > 0f)) return;
        for (var i = 0; i < n; i++) into[i] += _clip[i] * gain;
    }
}
