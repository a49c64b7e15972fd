using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>Compositing blend mode of a composition layer onto the layers below it.</summary>
public enum BlendMode { Alpha, Add, Screen, Multiply, LumaKey }
