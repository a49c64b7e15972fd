namespace RalvaNo.Core.Models;

/// <summary>
///     A câmera da janela 3D: órbita em torno das telas, olhar do lugar ou os olhos de
///     uma pessoa da cena.
/// </summary>
public sealed class Led3DCamera
{
    /// <summary>Campo de visão vertical padrão, em radianos.</summary>
    public const double Fov0 = 0.75;

    public const double FovEyes = 0.95;

    private double _radius = 4;
    private Led3DVec _target0 = new(0, 1.5, 0);

    /// <summary>Pessoa da cena, para a primeira pessoa; null sem ela.</summary>
    private Led3DPerson? _person;

    /// <summary>O ponto para onde a câmera olha.</summary>
    public Led3DVec Target { get; private set; } = new(0, 1.5, 0);
    public double Yaw { get; private set; } = 0.5;
    public double Pitch { get; private set; } = 0.2;
    public double Distance { get; private set; } = 10;

    /// <summary>Campo de visão vertical, em radianos.</summary>
    public double Fov { get; private set; } = Fov0;
    public Led3DCameraMode Mode { get; private set; }
    public bool Moved { get; private set; }

    /// <summary>Vetor unitário do alvo para a câmera, pelo yaw e pelo pitch.</summary>
    public static Led3DVec Direction(double yaw, double pitch)
    {
        return new Led3DVec(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
    }

    public Led3DVec Eye
    {
        get => Target + Direction(Yaw, Pitch) * Distance;
    }

    /// <summary>
    /// Near plane is 1% of the distance, kept between 5 cm and 1 m, so close-ups don't clip and far
    /// views keep depth precision.
    /// </summary>
    public double Near => Math.Clamp(Distance * 0.01, 0.05, 1);

    /// <summary>
    /// The far plane grows with both scene size and distance, so the whole scene stays visible from
    /// any orbit distance.
    /// </summary>
    public double Far => _radius * 30 + Distance;

    public void Show(Led3DScene scene, bool first)
    {
        // The old radius is saved before it is overwritten, because the orbit distance below is
        // scaled by the ratio of new to old.
        var previousRadius = _radius;
        _target0 = scene.Target;
        _radius = scene.Radius;
        _person = scene.Person;
        if (first)
        {
            Reset();
            return;
        }

        // In Eyes mode the camera follows the person's new eye position while keeping the current
        // view direction. It resets if the person is gone.
        if (Mode == Led3DCameraMode.Eyes)
        {
            if (_person is not null)
                FromEyes(false);
            else
                Reset();
        }
        else if (!Moved)
        {
            Target = _target0;
            // An untouched orbit keeps the same framing when the scene size changes. For example,
            // a radius going from 2 to 4 doubles the distance, still clamped to 0.35–8 radii.
            if (Mode == Led3DCameraMode.Orbit)
                Distance = Math.Clamp(Distance * _radius / previousRadius, _radius * 0.35,
                    _radius * 8);
        }
    }

    /// <summary>A posição recomendada, com a lente padrão.</summary>
    public void Reset()
    {
        Yaw = 0.5;
        Pitch = 0.2;
        Distance = _radius * 2.3;
        Target = _target0;
        Fov = Fov0;
        Moved = false;
        Mode = Led3DCameraMode.Orbit;
    }

    /// <summary>Arrasto em órbita gira; nos outros modos o mesmo gesto vira a câmera do lugar.</summary>
    public void Drag(double dx, double dy, double viewHeight)
    {
        if (Mode == Led3DCameraMode.Orbit)
        {
            Yaw -= dx * 0.008;
            // The orbit pitch stays between just above the horizon and about 77°, so the view
            // never goes below the floor or flips over the top.
            Pitch = Math.Clamp(Pitch + dy * 0.006, 0.02, 1.35);
            return;
        }

        Look(dx, dy, viewHeight);
    }

    /// <summary>A câmera vira sem sair do lugar, e o alvo anda junto; o ângulo por pixel acompanha o campo de visão.</summary>
    private void Look(double dx, double dy, double viewHeight)
    {
        var e = Eye;
        // Angle per pixel is based on the field of view, so a drag across the full view height
        // turns the camera by about one FOV. Heights under 100 px count as 100 to avoid huge
        // jumps.
        var perPixel = Fov / Math.Max(100, viewHeight);
        Yaw += dx * perPixel;
        Pitch = Math.Clamp(Pitch - dy * perPixel, -1.3, 1.3);
        // The eye is held fixed and the target is recomputed, so turning rotates the camera in
        // place instead of orbiting.
        Target = e - Direction(Yaw, Pitch) * Distance;
        Moved = true;
    }

    /// <summary>Arrasto com o botão direito ou ⇧: o alvo anda no plano da vista o tanto que o pixel marca na tela. Em Eyes passa a Look.</summary>
    public void Pan(double dx, double dy, double viewHeight)
    {
        // Panning moves away from the person's eyes, so Eyes mode drops to Look.
        if (Mode == Led3DCameraMode.Eyes) Mode = Led3DCameraMode.Look;

        // World units per pixel at the target's distance, so the scene moves with the cursor. The
        // distance is floored at half a radius so panning still moves when the camera is very
        // close.
        var worldPerPixel = 2 * Math.Max(Distance, _radius * 0.5) * Math.Tan(Fov / 2) /
                            Math.Max(100, viewHeight);
        var back = -Direction(Yaw, Pitch);
        var right = new Led3DVec(Math.Cos(Yaw), 0, -Math.Sin(Yaw));
        // Up is perpendicular to both right and the view direction, so panning stays in the view
        // plane even when pitched.
        var up = Led3DVec.Cross(right, back);
        Target += right * (-dx * worldPerPixel) + up * dy * worldPerPixel;
        Moved = true;
    }

    /// <summary>Uma passada da roda: em órbita aproxima ou afasta; nos outros modos muda a lente.</summary>
    public void Zoom(double q)
    {
        // Only positive, finite factors are accepted; anything else would collapse or invert the
        // distance or lens.
        if (!double.IsFinite(q) || q <= 0) return;

        if (Mode == Led3DCameraMode.Orbit) Distance = Math.Clamp(Distance * q, _radius * 0.35, _radius * 8);
        else Fov = Math.Clamp(Fov * q, 0.15, 1.4);
    }

    /// <summary>Orbit, Look ou Eyes; false em Eyes sem pessoa na cena.</summary>
    public bool SetMode(Led3DCameraMode m)
    {
        switch (m)
        {
            case Led3DCameraMode.Look:
                Mode = Led3DCameraMode.Look;
                return true;
            case Led3DCameraMode.Eyes when _person is not null:
                FromEyes(true);
                Moved = true;
                Mode = Led3DCameraMode.Eyes;
                return true;
            case Led3DCameraMode.Eyes:
                return false;
            default:
                if (Mode == Led3DCameraMode.Eyes) Reset();
                else
                {
                    // Look mode allows pitch down to −1.3, so it is clamped back into orbit's
                    // range when switching to Orbit.
                    Pitch = Math.Clamp(Pitch, 0.02, 1.35);
                    Fov = Fov0;
                    Mode = Led3DCameraMode.Orbit;
                }

                return true;
        }
    }

    /// <summary>A câmera nos olhos da pessoa. Fresh vira para o centro da cena, com FovEyes.</summary>
    private void FromEyes(bool fresh)
    {
        var pessoa = _person!.Value;
        // Eye height is taken as 94% of the person's height above their base.
        var eyes = new Led3DVec(pessoa.X, pessoa.Y0 + pessoa.Height * 0.94, pessoa.Z);
        if (fresh)
        {
            var look = _target0 - eyes;
            var planar = Math.Max(1e-9, Math.Sqrt(look.X * look.X + look.Z * look.Z));
            // Yaw and pitch are set so that the direction from target to camera points away from
            // the scene centre, which makes the eyes look at it. Planar is floored to avoid a zero
            // divisor when the target is straight up or down.
            Yaw = Math.Atan2(-look.X, -look.Z);
            Pitch = Math.Clamp(Math.Atan2(-look.Y, planar), -1.2, 1.2);
            // Distance is the real eye-to-centre distance, at least 1 m, so Look and Pan keep a
            // sensible pivot.
            Distance = Math.Max(1, Math.Sqrt(planar * planar + look.Y * look.Y));
            Fov = FovEyes;
        }

        // Target is placed in front of the eyes, so Eye lands exactly at the eye position.
        Target = eyes - Direction(Yaw, Pitch) * Distance;
    }

    /// <summary>True em Eyes ou quando a câmera está dentro da pessoa.</summary>
    public bool HidesPerson
    {
        get
        {
            if (Mode == Led3DCameraMode.Eyes) return true;
            if (_person is not { } pessoa) return false;
            var eye = Eye;
            // Inside means within a 0.4 m radius horizontally and between the person's base and
            // 0.15 m above their head.
            return Math.Sqrt((eye.X - pessoa.X) * (eye.X - pessoa.X) + (eye.Z - pessoa.Z) * (eye.Z - pessoa.Z)) < 0.4
                   && eye.Y > pessoa.Y0
                   && eye.Y < pessoa.Y0 + pessoa.Height + 0.15;
        }
    }

    /// <summary>O aviso de navegação da vista, pelo modo.</summary>
    public string Hint =>
        Mode == Led3DCameraMode.Orbit ? Led3DPanels.Hint : Led3DPanels.LookHint;
}
