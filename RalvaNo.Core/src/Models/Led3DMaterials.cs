namespace RalvaNo.Core.Models;

/// <summary>Mature ProLume object role; identical colors remain separate fixtures/materials.</summary>
public enum Led3DMaterial {
    /// <summary>
    /// Each value is a separate role, even when two roles share a color.
    /// </summary>
    Picture, Body, Cabinet, CabinetBox, Led, LedOn, LedGlow, Floor, Pants, Shirt,
    Skin, Boot, Sole, Glove, Hair, Helmet, Ratchet,
    /// <summary>Marca no chão onde a pessoa está e o anel que brilha em volta dela.</summary>
    Marker, Ring,
    /// <summary>A pessoa de referência: o rosto, a frente e as costas.</summary>
    PersonFace, PersonFront, PersonBack
}

/// <summary>Camera behavior of the 3D LED view.</summary>
public enum Led3DCameraMode { Orbit, Look, Eyes }
