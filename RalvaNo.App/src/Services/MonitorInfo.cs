namespace RalvaNo.App.Services;

/// <summary>Um monitor ligado, em pixels da área de trabalho virtual.</summary>
public sealed class MonitorInfo
{
    /// <summary>Nome do Windows (\\.\DISPLAY2): o que o projeto guarda.</summary>
    public string DeviceName { get; init; } = string.Empty;
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>Ordem da listagem, a partir de 0; o usuário vê Index + 1.</summary>
    public int Index { get; init; }
    public bool IsPrimary { get; init; }

    public string DisplayName => $"Monitor {Index + 1} · {Width} × {Height}{(IsPrimary ? " (principal)" : "")}";

    // Lists without a template show this.
    public override string ToString() => DisplayName;
}
