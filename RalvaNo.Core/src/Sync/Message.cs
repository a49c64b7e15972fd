using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Sent first on every connection so each side can check protocol range, features, project and PIN
/// before anything else is exchanged.
/// </summary>
public sealed class HelloBody
{
    public Guid NodeId { get; set; }
    public int Port { get; set; }
    public string App { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public SyncChannel Channel { get; set; }

    /// <summary>Só nas ligações de obtenção de um arquivo.</summary>
    public HelloIntent Intent { get; set; }

    /// <summary>Protocolo que este computador fala.</summary>
    public int Protocol { get; set; } = SyncProtocol.Version;

    /// <summary>O mais antigo com que ele ainda fala.</summary>
    public int MinProtocol { get; set; } = SyncProtocol.MinVersion;

    /// <summary>Em aberto: vai crescendo sem mexer no <see cref="Protocol"/>.</summary>
    public List<string>? Features { get; set; }

    /// <summary>Erra a conexão de quem não tiver o que lista aqui.</summary>
    public List<string>? Requires { get; set; }

    public string Nonce { get; set; } = string.Empty;
    public string Project { get; set; } = string.Empty;

    public SyncRole Role { get; set; }

    public long Term { get; set; }
    public Guid? PartnerId { get; set; }

    public bool Promoted { get; set; }
    public SyncRole LastRole { get; set; }
    public Guid? DocId { get; set; }
    public bool Changed { get; set; }
    public string? OnAir { get; set; }
    public bool PinRequired { get; set; }
    public int UtcOffsetMinutes { get; set; }
}

public sealed class AuthBody
{
    /// <summary>SHA256(PIN + "|" + idMestre + "|" + nonceAlvo + "|" + nonceQuemPedeu) em hex.</summary>
    public string Proof { get; set; } = string.Empty;
}

public sealed class PendingBody
{
    public string Reason { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class RejectBody
{
    public RejectReason Reason { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class RoleDecisionBody
{
    public Guid MasterId { get; set; }
    public Guid SlaveId { get; set; }
    public long Term { get; set; }
    public RoleChangeReason Reason { get; set; }
}

public sealed class PingBody
{
    /// <summary>Hora do envio no relógio de quem pediu (ms).</summary>
    public double T1 { get; set; }
}

/// <summary>
/// With arrival time T4 on the asker's clock, T1=100, T2=1050, T3=1052 and T4=110 give a round trip
/// of (110-100)-(1052-1050)=8 ms and an offset of ((1050-100)+(1052-110))/2=946 ms.
/// </summary>
public sealed class PongBody
{
    public double T1 { get; set; }
    /// <summary>Hora da chegada do ping.</summary>
    public double T2 { get; set; }
    /// <summary>Hora deste envio.</summary>
    public double T3 { get; set; }

    /// <summary>Hora de relógio de parede do destino (ms desde o Unix epoch).</summary>
    public long WallUtcMs { get; set; }
}

public sealed class SnapshotBody
{
    public SyncDocument Doc { get; set; } = new();
    public LiveState Live { get; set; } = new();
}

public sealed class DocPatchBody
{
    public Guid DocId { get; set; }
    /// <summary>
    /// BaseRev is the revision the patch applies on top of; a receiver whose revision differs
    /// cannot apply it in place.
    /// </summary>
    public long BaseRev { get; set; }
    public long Rev { get; set; }

    public List<SyncItem>? Upsert { get; set; }
    /// <summary>
    /// Null means "unchanged", while an empty list is a real change, so IsEmpty tests for null
    /// only.
    /// </summary>
    public List<Guid>? Remove { get; set; }
    public List<Guid>? Order { get; set; }

    public Models.ProjectSettings? Settings { get; set; }

    /// <summary>Quais seções de <see cref="Settings"/> emprestar — o resto vem do local (ver <see cref="SyncDocument.Sections"/>).</summary>
    public List<string>? SettingsSections { get; set; }

    public string? Name { get; set; }

    public List<SyncFileRef>? Files { get; set; }
    public List<string>? FilesRemoved { get; set; }

    /// <summary>
    /// Ignored so the computed flag never travels over the wire or gets read back from it.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Upsert is null && Remove is null && Order is null && Settings is null && Name is null && Files is null && FilesRemoved is null;
}

public sealed class OperatorPrefsBody
{
    /// <summary>
    /// Each null field leaves the receiver's own preference as it is; only the fields that are set
    /// are applied.
    /// </summary>
    public bool? ShowRecordWarning { get; set; }
    public bool? CheckForUpdates { get; set; }
    public bool? CompositionClickFires { get; set; }
    public string? CompositionCellSize { get; set; }
    public Dictionary<string, string>? Shortcuts { get; set; }
}

public sealed class ResyncRequestBody
{
    public long HaveRev { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class SlaveStatusBody
{
    public SyncPhase Phase { get; set; }
    public long DocRev { get; set; }
    public int FilesPending { get; set; }
    public int FilesTotal { get; set; }
    public long BytesPending { get; set; }
    public long BytesTotal { get; set; }
    public double BytesPerSec { get; set; }
    public int Conflicts { get; set; }
    public double ProgramErrorMs { get; set; }
    public bool Recording { get; set; }
    public string? RecordError { get; set; }
    public List<ChecklistItem>? Checklist { get; set; }
    public List<string>? Warnings { get; set; }

    /// <summary>Só no modo composição: quanto este foge do ideal e o que falta do arquivo dele.</summary>
    public double? CompositionErrorMs { get; set; }
    public int? CompositionFilesPending { get; set; }
}

public sealed class SwapRequestBody
{
    public Guid RequestId { get; set; }
    public long ProposedTerm { get; set; }
}

public sealed class SwapAcceptBody
{
    public Guid RequestId { get; set; }
    public long Term { get; set; }
}

public sealed class SwapDeclineBody
{
    public Guid RequestId { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class StreamHandoverBody
{
    public Guid RequestId { get; set; }
    public HandoverPhase Phase { get; set; }

    /// <summary>Em <see cref="HandoverPhase.Transferring"/>, as janelas que faltam prontas.</summary>
    public List<int>? Slots { get; set; }

    /// <summary>Em <see cref="HandoverPhase.Failed"/>.</summary>
    public string? Message { get; set; }
}

public sealed class ByeBody
{
    public ByeReason Reason { get; set; }
}

public sealed class FileRequestBody
{
    /// <summary>Caminho absoluto no computador que tem o arquivo (qualquer um dos dois lados do projeto).</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Chave da janela viva que está pedindo este retrato — é com ela que o outro lado conta o progresso.</summary>
    public string? Key { get; set; }

    /// <summary>Por onde começar.  Zero é o arquivo inteiro.</summary>
    public long Offset { get; set; }
}

public sealed class FileStartBody
{
    /// <summary>Tamanho do que vai ser enviado — pode ser só o que falta de <see cref="Offset"/> até o fim.</summary>
    public long Size { get; set; }

    /// <summary>Onde o que chega começa no arquivo.</summary>
    public long Offset { get; set; }
    public string Path { get; set; } = string.Empty;
}

public sealed class FileEndBody
{
    public long Size { get; set; }
}

public sealed class FileErrorBody
{
    public string Reason { get; set; } = string.Empty;
}

public sealed class ChecklistItem
{
    public string Key { get; set; } = string.Empty;
    public ChecklistState State { get; set; }
    public string Text { get; set; } = string.Empty;
}
