/*
 * Declares a source of 3D-LED settings and canvas size, with a change event.
 */
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

/// <summary>3D-LED 設定の提供元。</summary>
public interface ILed3DSource
{
    /// <summary>現在の 3D-LED 設定。</summary>
    Led3DSettings Led3D { get; }

    /// <summary>3D-LED のキャンバス寸法。</summary>
    int Led3DCanvasWidth { get; }

    int Led3DCanvasHeight { get; }

    /// <summary>
    /// The only settable member of this source.
    /// </summary>
    bool Led3DPerson { get; set; }

    bool CanEditLed3D { get; }

    event Action Led3DChanged;

    /// <summary>3D-LED の編集ダイアログを開く。</summary>
    void OpenLed3DEditor();
}
