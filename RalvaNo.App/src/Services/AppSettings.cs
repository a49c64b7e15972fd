using RalvaNo.Core;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Services;

/// <summary>
/// Preferências deste computador (não do projeto), gravadas em JSON por <see cref="SettingsService"/>.
/// Um campo ausente no arquivo fica com o padrão daqui.
/// </summary>
public sealed class AppSettings
{
    // API do vMix e OSC (Resolume)
    public bool ApiEnabled { get; set; }
    public int ApiHttpPort { get; set; } = 8088;
    public int ApiTcpPort { get; set; } = 8099;
    public bool OscEnabled { get; set; }
    public int OscPort { get; set; } = 7000;
    public string? OscFeedbackHost { get; set; }
    public int OscFeedbackPort { get; set; } = 7001;

    // Licença e atualização
    public string LicenseServerUrl { get; set; } = ServerInfo.PrimaryUrl;
    public bool CheckForUpdates { get; set; } = true;

    // Projetos
    /// <summary>Configurações do último projeto salvo: ponto de partida de um projeto novo.</summary>
    public ProjectSettings Defaults { get; set; } = new();
    public string? LastProjectPath { get; set; }
    /// <summary>Mais recente primeiro.</summary>
    public List<string> RecentProjects { get; set; } = new();
    public bool AutoSave { get; set; } = true;
    public int AutoSaveMinutes { get; set; } = 5;
    /// <summary>Só os atalhos mudados (id → teclas); null = todos os padrões.</summary>
    public Dictionary<string, string>? Shortcuts { get; set; }
    /// <summary>Streams guardados fora de projeto; o primeiro projeto sem stream os herda.</summary>
    public EncodingSettings Encoding { get; set; } = new();

    // Saídas, sincronia e hardware
    public bool VirtualCamera { get; set; }
    public SyncSettings Sync { get; set; } = new();
    public bool SyncFineCorrection { get; set; }
    public bool SyncToDisplay { get; set; } = true;
    public bool UseGpu { get; set; } = true;
    public bool NdiFailover { get; set; }
    public bool VerboseLogging { get; set; }

    // Modo composição
    /// <summary>Null = o tamanho padrão das células.</summary>
    public string? CompositionCellSize { get; set; }
    public bool CompositionClickFires { get; set; }
    public bool CompositionLazyRuntimes { get; set; } = true;
    public bool CompositionRestoreOnAir { get; set; } = true;

    // Interface
    public bool ShowDeckBars { get; set; } = true;
    public bool ShowRecordWarning { get; set; } = true;
    public bool ShowClipTime { get; set; }
    /// <summary>Null = "Selected".</summary>
    public string? ClipTimeSource { get; set; }
    public bool ClipTimeElapsed { get; set; }
    public bool Preview3D { get; set; }
    public bool Program3D { get; set; }
    public bool Led3DPerson { get; set; }
    public string? SoloOutputDevice { get; set; }
    public double SoloVolume { get; set; } = 1.0;
    public bool EditorCenterOrigin { get; set; }
}
