using RalvaNo.Core.Api;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.CompositionMode;

/// <summary>グリッド再生エンジンの公開面。
/// 操作系 (操作モード / OSC API 兼用) は本 IF のメソッドだけを叩く。</summary>
public interface ICompositionEngine : ICompositionControl
{
    /// <summary>状態が変わったら発火する (ビュー再描画用)。</summary>
    event Action StateChanged;

    /// <summary>状態バージョン。<see cref="StateChanged"/> を聞かない消費者の変化検知用。</summary>
    long StateVersion { get; }

    /// <summary>クロック群が変わったら発火する。</summary>
    event Action ClocksChanged;

    /// <summary>
    /// Null when no layer or column is selected.
    /// </summary>
    Guid? SelectedLayerId { get; }
    Guid? SelectedColumnId { get; }

    /// <summary>GO で起動中のコラム。</summary>
    Guid? CurrentColumnId { get; }

    /// <summary>再生中レイヤー数 (パネル表示用)。</summary>
    int PlayingCount { get; }

    /// <summary>最後に発生した警告 (欠損など)。なければ null。</summary>
    string? LoadWarning { get; }

    /// <summary>セル状態を問い合わせる (インジケータ色・ラベル用)。</summary>
    bool TryGetLayer(Guid layerId, out LayerStatus status);

    /// <summary>このインプットセルが現在オンエア中か。</summary>
    bool IsOnAir(Guid itemId);

    /// <summary>コラム全体を選択状態にする。例外は文言で返す。</summary>
    string? SelectWholeColumn(Guid columnId);

    /// <summary>選択コラムを起動する。例外は文言で返す。</summary>
    string? TriggerSelected(SyncEventCause cause);

    /// <summary>選択コラムをコラム単位で起動する。例外は文言で返す。</summary>
    string? TriggerSelectedColumn(SyncEventCause cause);

    /// <summary>1 セルを移動元コラムから移動先コラムへ再マップする。</summary>
    void RemapCell(Guid layerId, Guid fromColumnId, Guid toColumnId);

    /// <summary>インプットセルの音量/ミュートを適用する。
    /// <paramref name="commit"/> false=一時 / true=保存値。</summary>
    string SetCellAudio(Guid layerId, Guid columnId, double volume, bool mute, bool commit);

    /// <summary>pending コラムを確定する。</summary>
    void CommitPending();
}
