namespace RalvaNo.App.ViewModels;

/// <summary>プレビュー/番組モニタの表示対象。
/// Multiview = マルチビュー・Input = 選択インプット素材・Program = 番組。</summary>
public enum AuxView
{
    /// <summary>
    /// Monitor source choices.
    /// </summary>
    Multiview,
    Input,
    Program,
}
