using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>
/// Identifies which part of a rectangle is being dragged.
/// </summary>
public enum RectHandle { Move, Left, Top, Right, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>Scene timer footer behavior. Clock follows wall-clock HH:mm:ss.</summary>
public enum TimerMode { Countdown, CountUp, Clock }
