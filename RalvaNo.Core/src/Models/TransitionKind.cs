using System.Linq;
using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>How a composition layer changes from one clip to the next.</summary>
public enum TransitionKind { Cut, Fade }
