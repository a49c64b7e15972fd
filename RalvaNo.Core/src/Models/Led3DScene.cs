namespace RalvaNo.Core.Models;

/// <summary>
/// A cena da janela 3D montada das telas: as superfícies já trianguladas, as linhas do chão, a
/// pessoa de referência e o enquadramento (alvo e raio) que a câmera usa.
/// </summary>
public sealed class Led3DScene
{
    /// <summary>Altura da pessoa de referência, em metros.</summary>
    private const double PersonHeight = 1.75;

    private static readonly Led3DVec Up = new(0, 1, 0);

    private Led3DScene(Led3DVec target, double radius, Led3DPerson? person, IReadOnlyList<Led3DPart> parts, float[] gridLines)
    {
        Target = target;
        Radius = radius;
        Person = person;
        Parts = parts;
        GridLines = gridLines;
    }

    /// <summary>O centro das telas, para onde a câmera olha.</summary>
    public Led3DVec Target { get; }

    /// <summary>Meia diagonal das telas, em metros; nunca menos de 1.</summary>
    public double Radius { get; }

    public Led3DPerson? Person { get; }

    public IReadOnlyList<Led3DPart> Parts { get; }

    /// <summary>Linhas do chão de metro em metro: seis valores por segmento, início e fim.</summary>
    public float[] GridLines { get; }

    /// <summary>
    /// Monta a cena. Sem telas, a tela automática: o canvas inteiro em placas do painel padrão.
    /// <paramref name="person"/> põe a pessoa de pé diante das telas, olhando para elas.
    /// </summary>
    public static Led3DScene Build(Led3DSettings? settings, int canvasWidth, int canvasHeight, bool person)
    {
        var screens = settings?.Screens?.Where(s => s is not null).ToList() ?? [];
        if (screens.Count == 0)
        {
            var auto = new Led3DScreen();
            auto.FillCanvas(canvasWidth, canvasHeight);
            screens.Add(auto);
        }

        var m = new Meshes();
        foreach (var s in screens)
            AddScreen(m, s, Math.Max(1, canvasWidth), Math.Max(1, canvasHeight));
        var (min, max) = (m.Min, m.Max);
        var target = (min + max) * 0.5;
        var radius = Math.Max(1, (max - min).Length / 2);

        Led3DPerson? who = null;
        if (person)
        {
            // In front of the screens, as far out as the scene is big (2 to 6 m), facing the centre.
            var at = new Led3DVec(target.X, 0, max.Z + Math.Clamp(radius, 2, 6));
            who = new Led3DPerson(at.X, 0, at.Z, PersonHeight);
            var look = target - at;
            var f = new Led3DVec(look.X, 0, look.Z).Unit();
            Figure(m, at, f, 0, PersonHeight * 0.84, 0.44, 0.24, Led3DMaterial.PersonFront);
            Figure(m, at, f, PersonHeight * 0.86, PersonHeight, 0.19, 0.22, Led3DMaterial.PersonFace);
            m.Disc(Led3DMaterial.Marker, at + Up * 0.004, 0.18);
            const double Ring = 0.8;
            m.Quad(Led3DMaterial.Ring, at + new Led3DVec(-Ring, 0.003, Ring), at + new Led3DVec(Ring, 0.003, Ring),
                at + new Led3DVec(Ring, 0.003, -Ring), at + new Led3DVec(-Ring, 0.003, -Ring), (0, 0, 1, 1));
            (min, max) = (m.Min, m.Max);
        }

        // The floor reaches 2 m past everything, on whole metres, with a line every metre.
        double x0 = Math.Floor(min.X - 2), x1 = Math.Ceiling(max.X + 2);
        double z0 = Math.Floor(min.Z - 2), z1 = Math.Ceiling(max.Z + 2);
        m.Quad(Led3DMaterial.Floor, new(x0, 0, z1), new(x1, 0, z1), new(x1, 0, z0), new(x0, 0, z0));
        var grid = new List<float>();
        for (var x = x0; x <= x1; x++) grid.AddRange([(float)x, 0, (float)z0, (float)x, 0, (float)z1]);
        for (var z = z0; z <= z1; z++) grid.AddRange([(float)x0, 0, (float)z, (float)x1, 0, (float)z]);

        return new Led3DScene(target, radius, who, m.Parts(), grid.ToArray());
    }

    /// <summary>
    /// Uma tela, placa por placa: cada placa é uma caixa com a imagem na frente. As colunas seguem
    /// as emendas (ângulo positivo vira a coluna seguinte para a plateia); as linhas sobem com o
    /// tombo da tela mais a curva da placa flexível (positivo inclina o topo para a plateia).
    /// </summary>
    private static void AddScreen(Meshes m, Led3DScreen s, int canvasW, int canvasH)
    {
        int n = s.ColumnCount, rows = s.RowCount;
        double w = s.CabinetWidth, h = s.CabinetHeight;
        var seams = s.SeamAngles();
        var bends = s.BendAngles();

        var heading = new double[n];
        for (var c = 1; c < n; c++) heading[c] = heading[c - 1] + Rad(seams[c - 1]);
        var left = new Led3DVec[n + 1];
        for (var c = 0; c < n; c++) left[c + 1] = left[c] + Along(heading[c]) * w;

        // The front columns face straight ahead and their middle is the screen's position; without
        // them the middle of the chain is.
        double turn;
        Led3DVec centre;
        if (s.FrontColumns() is var (first, last))
        {
            turn = heading[first];
            centre = (left[first] + left[last]) * 0.5;
        }
        else
        {
            turn = (heading[(n - 1) / 2] + heading[n / 2]) / 2;
            centre = n % 2 == 0 ? left[n / 2] : left[n / 2] + Along(heading[n / 2]) * (w / 2);
        }

        var rot = Rad(s.Rotation) - turn;
        var origin = new Led3DVec(s.X, s.Base, s.Z);
        for (var c = 0; c < n; c++)
        {
            var e = Along(heading[c] + rot);
            var facing = new Led3DVec(-e.Z, 0, e.X);
            var bottom = origin + Turn(left[c] - centre, rot);
            double u0 = (s.CanvasX + c * s.PixelsW) / (double)canvasW, u1 = (s.CanvasX + (c + 1) * s.PixelsW) / (double)canvasW;
            for (var r = 0; r < rows; r++)
            {
                var a = Rad(s.Tilt + (bends?[c] ?? 0) * r);
                var rise = (Up * Math.Cos(a) + facing * Math.Sin(a)) * h;
                // Row 0 is the bottom one, so it shows the lowest pixels of the screen's area.
                double v0 = (s.CanvasY + (rows - r - 1) * s.PixelsH) / (double)canvasH, v1 = (s.CanvasY + (rows - r) * s.PixelsH) / (double)canvasH;
                var right = bottom + e * w;
                m.Box(bottom, right, right + rise, bottom + rise, s.CabinetDepth, Led3DMaterial.Picture, Led3DMaterial.Cabinet, (u0, v0, u1, v1));
                bottom += rise;
            }
        }
    }

    /// <summary>Um bloco da pessoa, de pé em <paramref name="at"/> e de frente para <paramref name="f"/>.</summary>
    private static void Figure(Meshes m, Led3DVec at, Led3DVec f, double y0, double y1, double width, double depth, Led3DMaterial front)
    {
        var side = Led3DVec.Cross(f, Up) * (width / 2);
        var c = at + f * (depth / 2) + Up * y0;
        var tall = Up * (y1 - y0);
        m.Box(c + side, c - side, c - side + tall, c + side + tall, depth, front, Led3DMaterial.PersonBack);
    }

    private static double Rad(double degrees) => degrees * Math.PI / 180;

    /// <summary>The horizontal direction at a heading: 0 is +X, and it turns toward +Z.</summary>
    private static Led3DVec Along(double heading) => new(Math.Cos(heading), 0, Math.Sin(heading));

    private static Led3DVec Turn(Led3DVec v, double a) =>
        new(v.X * Math.Cos(a) - v.Z * Math.Sin(a), v.Y, v.X * Math.Sin(a) + v.Z * Math.Cos(a));

    /// <summary>The triangles gathered per material, and the box around them.</summary>
    private sealed class Meshes
    {
        private readonly Dictionary<Led3DMaterial, (List<float> P, List<float> N, List<float> T, List<int> I)> _parts = [];

        public Led3DVec Min { get; private set; } = new(double.MaxValue, double.MaxValue, double.MaxValue);
        public Led3DVec Max { get; private set; } = new(double.MinValue, double.MinValue, double.MinValue);

        /// <summary>A quad a-b-c-d, counter-clockwise seen from its front; uv maps a to (U0, V1) and c to (U1, V0).</summary>
        public void Quad(Led3DMaterial mat, Led3DVec a, Led3DVec b, Led3DVec c, Led3DVec d,
            (double U0, double V0, double U1, double V1) uv = default)
        {
            var p = Part(mat);
            var n = Led3DVec.Cross(b - a, d - a).Unit();
            var i = p.P.Count / 3;
            Vertex(p, a, n, uv.U0, uv.V1);
            Vertex(p, b, n, uv.U1, uv.V1);
            Vertex(p, c, n, uv.U1, uv.V0);
            Vertex(p, d, n, uv.U0, uv.V0);
            p.I.AddRange([i, i + 1, i + 2, i, i + 2, i + 3]);
        }

        /// <summary>A box behind the front face bl-br-tr-tl, <paramref name="depth"/> deep.</summary>
        public void Box(Led3DVec bl, Led3DVec br, Led3DVec tr, Led3DVec tl, double depth, Led3DMaterial front,
            Led3DMaterial rest, (double, double, double, double) uv = default)
        {
            var back = Led3DVec.Cross(br - bl, tl - bl).Unit() * -depth;
            Led3DVec bbl = bl + back, bbr = br + back, btr = tr + back, btl = tl + back;
            Quad(front, bl, br, tr, tl, uv);
            Quad(rest, bbr, bbl, btl, btr);
            Quad(rest, bbl, bl, tl, btl);
            Quad(rest, br, bbr, btr, tr);
            Quad(rest, tl, tr, btr, btl);
            Quad(rest, bbl, bbr, br, bl);
        }

        /// <summary>A flat disc facing up.</summary>
        public void Disc(Led3DMaterial mat, Led3DVec centre, double radius, int segments = 24)
        {
            var p = Part(mat);
            var i = p.P.Count / 3;
            Vertex(p, centre, Up, 0.5, 0.5);
            for (var k = 0; k < segments; k++)
            {
                var t = 2 * Math.PI * k / segments;
                Vertex(p, centre + new Led3DVec(Math.Cos(t), 0, Math.Sin(t)) * radius, Up, 0.5 + Math.Cos(t) / 2, 0.5 + Math.Sin(t) / 2);
                p.I.AddRange([i, i + 1 + (k + 1) % segments, i + 1 + k]);
            }
        }

        public List<Led3DPart> Parts() =>
            _parts.Select(kv => new Led3DPart(kv.Key, kv.Value.P.ToArray(), kv.Value.N.ToArray(), kv.Value.T.ToArray(), kv.Value.I.ToArray())).ToList();

        private (List<float> P, List<float> N, List<float> T, List<int> I) Part(Led3DMaterial mat)
        {
            if (!_parts.TryGetValue(mat, out var p))
                _parts[mat] = p = ([], [], [], []);
            return p;
        }

        private void Vertex((List<float> P, List<float> N, List<float> T, List<int> I) p, Led3DVec v, Led3DVec n, double u, double t)
        {
            p.P.AddRange([(float)v.X, (float)v.Y, (float)v.Z]);
            p.N.AddRange([(float)n.X, (float)n.Y, (float)n.Z]);
            p.T.AddRange([(float)u, (float)t]);
            Min = new(Math.Min(Min.X, v.X), Math.Min(Min.Y, v.Y), Math.Min(Min.Z, v.Z));
            Max = new(Math.Max(Max.X, v.X), Math.Max(Max.Y, v.Y), Math.Max(Max.Z, v.Z));
        }
    }
}
