using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>Render codec requested when a source is converted.
/// <see cref="Hap"/>/<see cref="HapQ"/> are GPU-friendly HAP variants whose alpha preserves
/// masks.</summary>
public enum ConversionCodec { Hap, HapQ, H264 }
