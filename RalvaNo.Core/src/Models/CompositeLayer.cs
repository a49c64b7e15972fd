namespace RalvaNo.Core.Models;

/// <summary>Camada do composite: um corpo de mídia disposto sobre o canvas.</summary>
public sealed class CompositeLayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public LayerSourceKind Kind { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>NDI/DShow: a fonte achada. Câmera interna: o índice — e o nome, <see cref="Name"/>, que esta também carrega.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Quina de cima-esquerda, em pixels do canvas. Negativo ou além do canvas corta partes.</summary>
    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>
    /// Defaults come from the canvas size at the moment the layer is created, so a new layer fills
    /// the current canvas.
    /// </summary>
    public double Width { get; set; } = CompositeCanvas.Width;

    public double Height { get; set; } = CompositeCanvas.Height;

    public double Opacity { get; set; } = 1.0;

    public bool Visible { get; set; } = true;

    public bool Loop { get; set; } = true;

    // ── Recorte (0..0.95 em cada eixo) ──

    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }

    public bool IsAudioSource { get; set; }

    // ── Ticker e título ──

    public TimerMode TimerMode { get; set; }
    public int TimerSeconds { get; set; } = 300;

    /// <summary>Mostra também as horas.</summary>
    public bool ShowHours { get; set; }

    /// <summary>Acompanha outro relógio em vez de ter tempo próprio. Sem vínculo ele conta sozinho.</summary>
    public Guid? TimerLinkId { get; set; }

    public string FontFamily { get; set; } = "Segoe UI";

    /// <summary>Cor do texto, em #AARRGGBB.</summary>
    public string Color { get; set; } = "#FFFFFFFF";

    /// <summary>O fundo de uma camada de título é opcional: sem ele o texto some em cima de uma câmera parada.</summary>
    public bool ShowBackground { get; set; } = true;

    /// <summary>Pisca ao chegar a zero.</summary>
    public bool BlinkAtZero { get; set; } = true;

    public string BackgroundColor { get; set; } = "#99000000";

    /// <summary>Left, Center ou Right.</summary>
    public string TextAlign { get; set; } = "Center";

    public bool Bold { get; set; } = true;

    // ──────────────────────────────────────────────
    //  Borda
    // ──────────────────────────────────────────────

    /// <summary>Em pixels do canvas; zero, sem borda.</summary>
    public double BorderWidth { get; set; }

    public bool HasBorder => BorderWidth > 0;

    public string BorderColor { get; set; } = "#FFFFFFFF";

    // ──────────────────────────────────────────────
    //  Tela verde embutida — por camada
    // ──────────────────────────────────────────────

    public bool ChromaKey { get; set; }
    public string ChromaColor { get; set; } = "#FF00FF00";
    public double ChromaSimilarity { get; set; } = 0.25;
    public double ChromaSmoothness { get; set; } = 0.08;
    public bool ChromaSpill { get; set; } = true;

    /// <summary>
    /// Só os tipos que passam pelo caminho de mídia comum aceitam a tela verde
    /// por camada.
    /// </summary>
    public bool CanChromaKey => Kind is LayerSourceKind.File
        or LayerSourceKind.Text or LayerSourceKind.Capture;

    public bool IsVideo => Kind is LayerSourceKind.File or LayerSourceKind.Capture;
    public bool IsTimer => Kind == LayerSourceKind.Timer;
    public bool IsText => Kind == LayerSourceKind.Text;
    public bool IsTextLike => IsTimer || IsText;

    /// <summary>
    /// Shallow copy: the Id is copied too, so a caller that needs a distinct layer must assign a
    /// new one.
    /// </summary>
    public CompositeLayer Clone() => (CompositeLayer)MemberwiseClone();

    /// <summary>
    /// Applies the ranges the rest of the model assumes; call after edits or loading, since the
    /// setters do not check.
    /// </summary>
    public void Clamp()
    {
        // Minimum 8 px on each side so the layer stays visible and can still be grabbed.
        Width = Math.Max(8, Width);
        Height = Math.Max(8, Height);

        CropLeft = Math.Clamp(CropLeft, 0.0, 0.95);
        CropRight = Math.Clamp(CropRight, 0.0, 0.95);
        CropTop = Math.Clamp(CropTop, 0.0, 0.95);
        CropBottom = Math.Clamp(CropBottom, 0.0, 0.95);

        // Together, opposite crops leave at least 5% of the media; the right or bottom crop is the
        // one reduced, e.g. left 0.6 and right 0.5 becomes right 0.35.
        if (CropLeft + CropRight > 0.95)
        {
            CropRight = 0.95 - CropLeft;
        }

        if (CropTop + CropBottom > 0.95)
        {
            CropBottom = 0.95 - CropTop;
        }

        Opacity = Math.Clamp(Opacity, 0.0, 1.0);
        // Border limited to 200 canvas pixels; zero means no border (HasBorder).
        BorderWidth = Math.Clamp(BorderWidth, 0, 200);
        ChromaSimilarity = Math.Clamp(ChromaSimilarity, 0.0, 1.0);
        ChromaSmoothness = Math.Clamp(ChromaSmoothness, 0.0, 1.0);
    }
}
