using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>What an output shows while waiting.</summary>
public enum WaitScreenMode { Black, Logo, Image }
