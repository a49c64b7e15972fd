namespace RalvaNo.Core.Models;

/// <summary>As cores e as luzes da janela 3D: cada material em cor linear, e a conversão para a tela.</summary>
public static class Led3DLook
{
    /// <summary>A luz principal, apontando para ela: do alto, à direita e da frente.</summary>
    public static readonly Led3DVec KeyLight = new Led3DVec(0.4, 0.85, 0.55).Unit();

    /// <summary>A contraluz, de trás das telas.</summary>
    public static readonly Led3DVec BackLight = new Led3DVec(-0.5, 0.4, -0.75).Unit();

    /// <summary>As linhas do chão.</summary>
    public static readonly (double R, double G, double B) Grid = (0.05, 0.06, 0.08);

    /// <summary>A cor linear de cada material; a imagem não tem cor própria.</summary>
    public static (double R, double G, double B) Linear(Led3DMaterial m) => m switch
    {
        Led3DMaterial.Picture => (0, 0, 0),
        Led3DMaterial.Cabinet => (0.015, 0.015, 0.018),
        Led3DMaterial.Floor => (0.02, 0.022, 0.026),
        Led3DMaterial.Marker => (1.0, 0.45, 0.05),
        Led3DMaterial.Ring => (1.0, 0.35, 0.02),
        Led3DMaterial.PersonFace => (0.55, 0.33, 0.22),
        Led3DMaterial.PersonFront => (0.08, 0.16, 0.45),
        Led3DMaterial.PersonBack => (0.04, 0.08, 0.22),
        _ => (0.2, 0.2, 0.2),
    };

    /// <summary>Linear para sRGB, canal a canal (0..1).</summary>
    public static (double R, double G, double B) Display((double R, double G, double B) c)
    {
        static double S(double v) => v <= 0.0031308 ? 12.92 * Math.Max(0, v) : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
        return (S(c.R), S(c.G), S(c.B));
    }

    /// <summary>
    /// O brilho do anel na coordenada <paramref name="u"/> de um quadrado de textura com centro em
    /// <paramref name="centre"/>: pico a três quartos do raio, nada no centro nem na borda.
    /// </summary>
    public static double Glow(double u, double centre)
    {
        var d = Math.Abs(u - centre) * 2;
        var peak = (d - 0.75) / 0.15;
        return Math.Exp(-peak * peak) * Math.Clamp((1 - d) * 6, 0, 1);
    }
}
