namespace RalvaNo.App.ViewModels;

/// <summary>
/// Display record pairing a channel index with its label.
/// </summary>
public sealed record ChannelOption(int Index, string Label);
