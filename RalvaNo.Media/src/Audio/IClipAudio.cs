namespace RalvaNo.Media.Audio;

/// <summary>
/// O áudio de um clipe ou de uma fonte ao vivo, puxado pelo mixer em blocos estéreo intercalados a
/// <see cref="AudioMixer.SampleRate"/>.
/// </summary>
public interface IClipAudio
{
    /// <summary>Ganho que o programa aplica a este áudio (0 = mudo).</summary>
    float Gain { get; set; }

    /// <summary>Pico do último bloco lido, antes do <see cref="Gain"/>.</summary>
    float Peak { get; }

    /// <summary>
    /// Copia os próximos <paramref name="frames"/> quadros (L,R intercalados, sem o ganho) para
    /// <paramref name="dst"/>; o que faltar fica em silêncio. Devolve os quadros que havia.
    /// </summary>
    int Read(float[] dst, int frames);
}
