using System;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Caminhos de marcador no lugar de uma janela viva que <b>não é arquivo</b>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><c>slate://no-input</c> — não há fonte nenhuma.</item>
/// <item><c>slate://copying</c> — a fonte existe, mas o arquivo ainda não chegou.</item>
/// </list>
/// O caminho carrega o id do item e, quando houver, o da camada.
/// </remarks>
public static class SyncSlate
{
    public const string Prefix = "slate://";
    public const string NoInputPrefix = "slate://no-input";
    public const string CopyingPrefix = "slate://copying";

    public static string NoInput(Guid itemId, Guid? layerId)
        => $"{NoInputPrefix}/{itemId:N}{(layerId is { } l ? "/" + l.ToString("N") : "")}";

    public static string Copying(Guid itemId, Guid? layerId)
        => $"{CopyingPrefix}/{itemId:N}{(layerId is { } l ? "/" + l.ToString("N") : "")}";

    /// <summary>
    /// True for both kinds of slate; use IsNoInput or IsCopying to tell them apart.
    /// </summary>
    public static bool IsSlate(string? value) => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);
    public static bool IsNoInput(string? value) => value is not null && value.StartsWith(NoInputPrefix, StringComparison.Ordinal);
    public static bool IsCopying(string? value) => value is not null && value.StartsWith(CopyingPrefix, StringComparison.Ordinal);
}

/// <summary>O que o motor de sincronização decidiu para um item da planilha.</summary>
public sealed class ItemSyncState
{
    /// <summary>Tem fonte de janela viva, mas o arquivo ainda não chegou no disco.</summary>
    public bool Copying { get; set; }
    /// <summary>Sem fonte nenhuma.</summary>
    public bool NoInput { get; set; }
    /// <summary>Caminho local que substitui o original na projeção.</summary>
    public string? MappedTo { get; set; }
    public string? CopyingPath { get; set; }
}
