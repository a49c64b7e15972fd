namespace RalvaNo.Core.Models;

/// <summary>Vetor do próprio mundo da Calc 3D: <c>X</c>=ao longo dos módulos, <c>Y</c>=para cima, <c>Z</c>=para a frente (a tela olha +Z).</summary>
public readonly record struct Led3DVec(double X, double Y, double Z)
{
    public static Led3DVec operator +(Led3DVec a, Led3DVec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Led3DVec operator -(Led3DVec a, Led3DVec b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Led3DVec operator -(Led3DVec a) => new(-a.X, -a.Y, -a.Z);
    public static Led3DVec operator *(Led3DVec a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Led3DVec Unit()
    {
        var l = Length;
        // A zero-length vector comes back unchanged instead of producing NaN from dividing by
        // zero.
        return l > 0 ? this * (1.0 / l) : this;
    }

    public static double Dot(Led3DVec a, Led3DVec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed cross product: Cross((1,0,0),(0,1,0)) = (0,0,1), so +X crossed with +Y gives
    /// the +Z direction the screen faces.
    /// </summary>
    public static Led3DVec Cross(Led3DVec a, Led3DVec b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

/// <summary>
/// Uma superfície já triangulada da cena 3D. <c>Positions</c> e <c>Normals</c> têm três valores POR VÉRTICE,
/// <c>TexCoords</c> são POR VÉRTICE; <c>Indices</c> formam os triângulos de três em três.
/// </summary>
public sealed class Led3DPart
{
    /// <summary>
    /// The arrays are stored as given, so a caller that keeps a reference still shares them with
    /// this part.
    /// </summary>
    internal Led3DPart(Led3DMaterial material, float[] positions, float[] normals, float[] texCoords, int[] indices)
    {
        Material = material;
        Positions = positions;
        Normals = normals;
        TexCoords = texCoords;
        Indices = indices;
    }

    public Led3DMaterial Material { get; }
    public float[] Positions { get; }
    public float[] Normals { get; }
    public float[] TexCoords { get; }
    public int[] Indices { get; }
    /// <summary>
    /// Three floats make one vertex, so 12 positions give 4 vertices. Normals follow the same
    /// layout.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
}

/// <summary>Uma pessoa de pé na cena: posição dos pés e altura.</summary>
public readonly record struct Led3DPerson(double X, double Y0, double Z, double Height);
