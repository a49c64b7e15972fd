namespace RalvaNo.Media.Audio;

/// <summary>
/// Uma fonte interna do mixer (o áudio dos clipes no ar): entrega blocos estéreo intercalados a
/// <see cref="AudioMixer.SampleRate"/>, na thread do mixer.
/// </summary>
public interface IMixerSource
{
    /// <summary>Preenche <paramref name="frames"/> quadros L,R em <paramref name="dst"/>.</summary>
    void Read(float[] dst, int frames);
}
