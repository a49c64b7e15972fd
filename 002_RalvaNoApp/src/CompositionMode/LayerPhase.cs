namespace RalvaNo.App.CompositionMode;

/// <summary>1 レイヤー (= 1 セル) の状態。パレットの描画分けに使う。</summary>
public enum LayerPhase
{
    /// <summary>レイヤー無し = 空セル。</summary>
    Empty,

    /// <summary>素材の読込み中。</summary>
    Loading,

    /// <summary>再生中。</summary>
    Running,

    /// <summary>再生終了。</summary>
    Completed,
}
