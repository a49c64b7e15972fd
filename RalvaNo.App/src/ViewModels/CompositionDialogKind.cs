namespace RalvaNo.App.ViewModels;

/// <summary>コンポジションポップアップの操作種別。</summary>
public enum CompositionDialogKind
{
    EditClip,     // 始終点のクリッピング
    Adjust,       // 解像度への合わせ方
    Convert,      // 変換
    PickInput,    // (セル) インプット素材を選ぶ
    ReplaceInput, // (コラム) 置き換えるインプットを選ぶ
    AddFiles,     // (コラム) インプットにファイルを追加する
    RenameCell,   // (セル) セル名を変える
    RenameLayer,  // レイヤー名を変える
    RenameColumn, // トリガー列名を変える
    RenameTab,    // Input タブ名を変える
    /// <summary>
    /// Kinds without a comment edit numeric settings named by their member names.
    /// </summary>
    TransitionMs,
    AutopilotAfter,
}
