using System.Globalization;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Audio;

/// <summary>
/// Mixing rules of the audio engine, kept free of devices: an input's block goes into the busses
/// its sends route it to, then each bus gets its own level. Busses are interleaved stereo and are
/// indexed by <see cref="AudioBusId"/>.
/// </summary>
public static class AudioMixMath
{
    private static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };

    /// <summary>Linear gain as dB text: 1 gives "0,0 dB", 0.5 gives "-6,0 dB", 0 gives "-∞ dB".</summary>
    public static string ToDb(double linear) => linear > 0
        ? (20 * Math.Log10(linear)).ToString("+0.0;-0.0;0.0", Comma) + " dB"
        : "-∞ dB";

    /// <summary>
    /// Adds <paramref name="frames"/> frames of an interleaved block with <paramref name="channels"/>
    /// channels into every bus the input has an enabled send for, at input volume × send volume. The
    /// send's left and right channels pick the source channels (0-based, pulled into range); a
    /// negative right channel is mono, the left channel on both sides. A muted input adds nothing.
    /// </summary>
    public static void Accumulate(ReadOnlySpan<float> samples, int channels, int frames,
        AudioInputSettings input, float[][] busses)
    {
        if (input.Mute || channels <= 0) return;
        frames = Math.Min(frames, samples.Length / channels);
        foreach (AudioSend send in input.Sends)
        {
            int b = (int)send.Bus;
            if (!send.Enabled || b < 0 || b >= busses.Length) continue;
            float gain = (float)(input.Volume * send.Volume);
            if (gain == 0) continue;
            int left = Math.Clamp(send.LeftChannel, 0, channels - 1);
            int right = send.RightChannel < 0 ? left : Math.Clamp(send.RightChannel, 0, channels - 1);
            float[] bus = busses[b];
            int n = Math.Min(frames, bus.Length / 2);
            for (int f = 0, i = 0; f < n; f++, i += channels)
            {
                bus[f * 2] += samples[i + left] * gain;
                bus[f * 2 + 1] += samples[i + right] * gain;
            }
        }
    }

    /// <summary>
    /// Applies the bus level to a mixed stereo block in place (mute gives silence) and returns its
    /// peak. Nothing is clipped here: a peak above 1 is what the clip LEDs show, and the outputs
    /// clamp when they convert.
    /// </summary>
    public static float Finish(float[] bus, int frames, AudioBusSettings settings)
    {
        float gain = settings.Mute ? 0f : (float)settings.Volume;
        float peak = 0;
        int n = Math.Min(frames * 2, bus.Length);
        for (int i = 0; i < n; i++)
        {
            float v = bus[i] * gain;
            bus[i] = v;
            peak = Math.Max(peak, Math.Abs(v));
        }
        return peak;
    }
}
