using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>Routing-grid row and column identifiers. A..C map to saved columns 1..3.</summary>
public enum AudioBusId {
    /// <summary>
    /// The numeric values double as saved column indices, with Master as 0.
    /// </summary>
    Master = 0,
    A = 1,
    B = 2,
    C = 3
}

public enum AuxOutputMode {
    Multiview = 0,
    Input = 1
}
