using NAudio.CoreAudioApi;
using NAudio.Wave;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Audio;

/// <summary>
/// Uma entrada do mixer: um dispositivo capturado por WASAPI (loopback quando
/// <see cref="AudioInputSettings.Loopback"/>) ou, na entrada de programa, a fonte interna.
/// A captura enche uma fila; o mixer lê dela blocos de 10 ms, com silêncio quando falta.
/// </summary>
public sealed class MixerInput : IDisposable
{
    private readonly IMixerSource? _program;
    private WasapiCapture? _capture;
    private OutputRing? _ring;
    private volatile float _peak;
    private volatile string? _error;

    public MixerInput(AudioInputSettings settings) => Settings = settings;

    public MixerInput(AudioInputSettings settings, IMixerSource program) : this(settings) => _program = program;

    public AudioInputSettings Settings { get; }

    /// <summary>Canais de cada quadro que <see cref="Read"/> entrega (o formato do dispositivo).</summary>
    public int Channels { get; private set; } = 2;

    /// <summary>Pico do último bloco lido, antes do volume.</summary>
    public float Peak => _peak;

    /// <summary>Falha do dispositivo (null quando está bem).</summary>
    public string? Error => _error;

    /// <summary>Abre a captura; uma falha fica em <see cref="Error"/> e a entrada lê silêncio.</summary>
    public void Start()
    {
        if (_program != null || _capture != null) return;
        WasapiCapture? capture = null;
        try
        {
            var flow = Settings.Loopback ? DataFlow.Render : DataFlow.Capture;
            var device = AudioDeviceCatalog.Find(Settings.DeviceName, flow);
            if (device == null) { _error = "Dispositivo não encontrado: " + Settings.DeviceName; return; }
            capture = Settings.Loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device, true, 20);
            // The device keeps its channel count; WASAPI converts the rate to the mix's 48 kHz float.
            Channels = Math.Clamp(capture.WaveFormat.Channels, 1, 64);
            capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(AudioMixer.SampleRate, Channels);
            // Two blocks of cushion absorb the jitter between the capture and mixer clocks.
            var ring = new OutputRing(AudioMixer.SampleRate, AudioMixer.BlockFrames, AudioMixer.BlockFrames * 2, Channels);
            capture.DataAvailable += (_, e) =>
            {
                var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded));
                ring.Write(samples, samples.Length / Channels);
            };
            capture.RecordingStopped += (_, e) => { if (e.Exception != null) _error = e.Exception.Message; };
            _ring = ring;
            capture.StartRecording();
            _capture = capture;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            try { capture?.Dispose(); } catch { }
        }
    }

    /// <summary>Preenche <paramref name="frames"/> quadros de <see cref="Channels"/> canais em
    /// <paramref name="dst"/>.</summary>
    public void Read(float[] dst, int frames)
    {
        var n = frames * Channels;
        if (_program != null) _program.Read(dst, frames);
        else if (_ring is { } ring) ring.Read(dst.AsSpan(0, n), frames);
        else Array.Clear(dst, 0, n);
        float peak = 0;
        for (var i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(dst[i]));
        _peak = peak;
    }

    public void Dispose()
    {
        var capture = _capture;
        _capture = null;
        if (capture == null) return;
        try { capture.StopRecording(); } catch { }
        try { capture.Dispose(); } catch { }
    }
}
