namespace RalvaNo.Core.Models;

/// <summary>One rectangle of perfectly flat colour to draw into a card.</summary>
public readonly record struct TestCardFill(PixelRect Rect, uint Argb);
