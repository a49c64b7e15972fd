namespace RalvaNo.Core;

/// <summary>
/// Shared product identity so every window and dialog carries the same name and 'Sobre'
/// credit.
/// </summary>
public static class Branding {
    /// <summary>
    /// Every window and dialog uses these texts.
    /// </summary>
    public const string ProductName = "Peldetec Studio";
    public const string Company = "Peldetec Eventos";
    // File-dialog filter for project files (.ralvano).
    public const string ProjectFileFilter = "Projeto Peldetec Studio (*.ralvano)|*.ralvano";
}
