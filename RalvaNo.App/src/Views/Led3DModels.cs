using System.Windows.Media;
using System.Windows.Media.Media3D;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Turns Led3DScene into WPF Model3D instances. The picture is an
/// EmissiveMaterial over a black diffuse base, so it's at full brightness
/// regardless of where the lights are. Markers and rings glow in their
/// display colors; every other part is a diffuse display color on both
/// sides, lit by the ambient and directional lights.
/// </summary>
internal static class Led3DModels
{
    private const double GridLineWidth = 0.025;

    public static Model3DGroup Lights()
    {
        // The light vectors are negated here, so the Led3DLook values are taken as pointing toward
        // the light, while WPF wants the direction the light travels.
        static Vector3D From(Led3DVec v) => new(-v.X, -v.Y, -v.Z);
        static Color Gray(double k)
        {
            // k is expected in 0..1. 0.50 gives 128 and 0.32 gives 82, and a value above 1 would
            // overflow the byte cast.
            var b = (byte)Math.Round(k * 255);
            return Color.FromRgb(b, b, b);
        }
        var group = new Model3DGroup();
        group.Children.Add(new AmbientLight(Gray(0.50)));
        group.Children.Add(new DirectionalLight(Gray(0.50), From(Led3DLook.KeyLight)));
        group.Children.Add(new DirectionalLight(Gray(0.12), new Vector3D(0, -1, 0)));
        group.Children.Add(new DirectionalLight(Gray(0.32), From(Led3DLook.BackLight)));
        group.Freeze();
        return group;
    }

    public static (Model3DGroup Picture, Model3DGroup? Markers, Model3DGroup? Bloom) Build(
        Led3DScene scene, Brush picture)
    {
        var picGroup = new Model3DGroup();
        var markerGroup = new Model3DGroup();
        var glowGroup = new Model3DGroup();

        foreach (var p in scene.Parts)
        {
            var mesh = Mesh(p);
            if (p.Material == Led3DMaterial.Marker)
            {
                // Black diffuse base under an emissive display color, so the
                // marker shows its color independent of the lights.
                var core = new MaterialGroup();
                core.Children.Add(new DiffuseMaterial(Brushes.Black));
                core.Children.Add(new EmissiveMaterial(new SolidColorBrush(
                    DisplayColor(Led3DLook.Linear(p.Material)))));
                core.Freeze();
                var coreModel = new GeometryModel3D(mesh, core);
                coreModel.Freeze();
                // Markers are inserted at the front of the group, so they come before every ring,
                // which is added at the end.
                glowGroup.Children.Insert(0, coreModel);
            }
            else if (p.Material == Led3DMaterial.Ring)
            {
                // The glow is used for the back faces as well, so the ring
                // shows from both sides.
                var glow = new EmissiveMaterial(GlowBrush());
                glow.Freeze();
                var glowModel = new GeometryModel3D(mesh, glow) { BackMaterial = glow };
                glowModel.Freeze();
                glowGroup.Children.Add(glowModel);
            }
            else if (p.Material == Led3DMaterial.Picture)
            {
                // Black diffuse base with the picture as emissive on top.
                var group = new MaterialGroup();
                group.Children.Add(new DiffuseMaterial(Brushes.Black));
                group.Children.Add(new EmissiveMaterial(picture));
                // This is the only model and material here left unfrozen, because the picture
                // brush is passed in and the model uses it as it is.
                picGroup.Children.Add(new GeometryModel3D(mesh, group));
            }
            else
            {
                var diffuse = new DiffuseMaterial(new SolidColorBrush(
                    DisplayColor(Led3DLook.Linear(p.Material))));
                diffuse.Freeze();
                var model = new GeometryModel3D(mesh, diffuse) { BackMaterial = diffuse };
                model.Freeze();
                (Array.Exists(PersonParts, m => m == p.Material) ? markerGroup : picGroup).Children.Add(model);
            }
        }

        // The grid is always added, even when there are no lines. In that case it is an empty
        // mesh.
        picGroup.Children.Add(Grid(scene.GridLines));
        return (picGroup,
            markerGroup.Children.Count > 0 ? markerGroup : null,
            glowGroup.Children.Count > 0 ? glowGroup : null);
    }

    private static readonly Led3DMaterial[] PersonParts =
        [Led3DMaterial.PersonFace, Led3DMaterial.PersonFront, Led3DMaterial.PersonBack];

    /// <summary>
    /// The ring's radial emissive: the display color scaled by Glow at each
    /// of eleven stops from the center to the edge.
    /// </summary>
    internal static RadialGradientBrush GlowBrush()
    {
        // The value is clamped before scaling, so Glow results outside 0..1 stay in byte range.
        static byte B8(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        var (r, g, b) = Led3DLook.Display(Led3DLook.Linear(Led3DMaterial.Ring));
        var br = new RadialGradientBrush { Center = new(0.5, 0.5),
            GradientOrigin = new(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
        const int Steps = 10;
        for (var i = 0; i <= Steps; i++)
        {
            // t runs 0, 0.1, ... 1.0 across the brush radius. Glow is sampled from 0.5 to 1.0, and
            // the same factor f scales both alpha and the color, so the edge fades by both.
            var t = i / (double)Steps;
            var f = Led3DLook.Glow(0.5 + t * 0.5, 0.5);
            br.GradientStops.Add(new GradientStop(
                Color.FromArgb(B8(f), B8(r * f), B8(g * f), B8(b * f)), t));
        }
        br.Freeze();
        return br;
    }

    /// <summary>The display color of a linear value.</summary>
    private static Color DisplayColor((double R, double G, double B) linear)
    {
        static byte B8(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        var (r, g, b) = Led3DLook.Display(linear);
        return Color.FromRgb(B8(r), B8(g), B8(b));
    }

    private static MeshGeometry3D Mesh(Led3DPart part)
    {
        var n = part.VertexCount;
        var pos = new Point3DCollection(n);
        var nrm = new Vector3DCollection(n);
        var uv = new PointCollection(n);
        for (var i = 0; i < n; i++)
        {
            // Positions and Normals must hold at least 3·VertexCount floats and TexCoords at least
            // 2·VertexCount.
            pos.Add(new Point3D(part.Positions[i * 3], part.Positions[i * 3 + 1], part.Positions[i * 3 + 2]));
            nrm.Add(new Vector3D(part.Normals[i * 3], part.Normals[i * 3 + 1], part.Normals[i * 3 + 2]));
            uv.Add(new System.Windows.Point(part.TexCoords[i * 2], part.TexCoords[i * 2 + 1]));
        }
        var mesh = new MeshGeometry3D
        {
            Positions = pos,
            Normals = nrm,
            TextureCoordinates = uv,
            TriangleIndices = new Int32Collection(part.Indices),
        };
        mesh.Freeze();
        return mesh;
    }

    // Each grid segment becomes a thin quad of GridLineWidth lying just above
    // the panel at y=0.001, black diffuse with the emissive grid color on
    // both sides.
    private static GeometryModel3D Grid(float[] lines)
    {
        var pos = new Point3DCollection();
        var tri = new Int32Collection();

        // Each segment takes six floats, start xyz then end xyz. The y values are ignored, and a
        // trailing group of fewer than six floats is skipped.
        for (var s = 0; s + 5 < lines.Length; s += 6)
        {
            double ax = lines[s], az = lines[s + 2];
            double bx = lines[s + 3], bz = lines[s + 5];
            double dx = bx - ax, dz = bz - az;
            // The floor of 1e-9 keeps a zero-length segment from dividing by zero. Such a segment
            // still adds four vertices, all at the same point, so it draws nothing.
            double len = Math.Max(1e-9, Math.Sqrt(dx * dx + dz * dz));
            // Offset of half GridLineWidth along the segment's perpendicular in the XZ plane. For
            // a segment along +X with length 2, dx=2, dz=0, so nx=0 and nz=0.0125, and the strip
            // runs from z-0.0125 to z+0.0125.
            double nx = -dz / len * GridLineWidth / 2, nz = dx / len * GridLineWidth / 2;

            int b = pos.Count;
            pos.Add(new Point3D(ax - nx, 0.001, az - nz));
            pos.Add(new Point3D(ax + nx, 0.001, az + nz));
            pos.Add(new Point3D(bx + nx, 0.001, bz + nz));
            pos.Add(new Point3D(bx - nx, 0.001, bz - nz));
            // Two triangles (b,b+1,b+2) and (b,b+2,b+3) cover the quad. BackMaterial makes it show
            // whichever way the winding faces.
            int[] quad = { b, b + 1, b + 2, b, b + 2, b + 3 };
            foreach (var i in quad)
                tri.Add(i);
        }

        var mesh = new MeshGeometry3D { Positions = pos, TriangleIndices = tri };
        mesh.Freeze();

        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(Brushes.Black));
        group.Children.Add(new EmissiveMaterial(new SolidColorBrush(
            DisplayColor(Led3DLook.Grid))));
        group.Freeze();

        var model = new GeometryModel3D(mesh, group) { BackMaterial = group };
        model.Freeze();
        return model;
    }

}
