using System.Globalization;

namespace RalvaNo.Core.Models;

/// <summary>
/// Taxa do programa escolhida pelo usuário. 29,97 e 59,94 são as variantes NTSC de 30 e 60.
/// </summary>
public readonly record struct FrameRateChoice
{
    /// <summary>NTSC só vale para 30 ou 60; outras taxas ignoram a opção.</summary>
    public FrameRateChoice(int frameRate, bool ntsc)
    {
        FrameRate = frameRate;
        // The "is 30 or 60" pattern applies only to frameRate, so any other rate always clears
        // Ntsc.
        Ntsc = ntsc && frameRate is 30 or 60;
    }

    public int FrameRate { get; }

    public bool Ntsc { get; }

    /// <summary>Quadros por segundo reais.</summary>
    public double Fps => Ntsc ? FrameRate * 1000d / 1001d : FrameRate;

    /// <summary>Rótulo do programa: 25, 30 ou 29,97.</summary>
    public string Label => VideoFormat.RateLabel(Fps);

    /// <summary>Taxa exata em forma de fração.</summary>
    public string Rational => Ntsc
        ? string.Create(CultureInfo.InvariantCulture, $"{FrameRate * 1000}/1001")
        : FrameRate.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reconhece a taxa inteira mais próxima; 29,97 e 59,94 viram 30 e 60 NTSC.
    /// </summary>
    public static FrameRateChoice FromFps(double fps)
    {
        var rounded = (int)Math.Round(fps, MidpointRounding.AwayFromZero);
        // 29.97 rounds to 30 and lies within 0.01 of 30000/1001, so it becomes 30 NTSC; 30.0
        // itself stays plain.
        return new FrameRateChoice(rounded, rounded is 30 or 60 &&
            Math.Abs(fps - rounded * 1000d / 1001d) < 0.01);
    }

    /// <summary>Taxa para uma saída em <paramref name="fps"/>; mantém NTSC só na mesma taxa.</summary>
    public FrameRateChoice EncoderOutput(int fps) => new(fps, Ntsc && fps == FrameRate);

    public override string ToString() => Label;
}
