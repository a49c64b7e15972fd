/*
 * Settings for 3D LED screens. It also provides a helper that reduces a settings object with no
 * usable screens to null.
 */
using System.Text.Json.Serialization;

namespace RalvaNo.Core.Models;

public sealed class Led3DSettings
{
    public List<Led3DScreen>? Screens { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of the saved JSON.
    /// </summary>
    [JsonIgnore] public bool HasScreens => Screens is { Count: > 0 };

    public static Led3DSettings? OrNull(Led3DSettings? s)
    {
        // Null screens are dropped. The result is a new settings object with a new list, or null
        // when no screens remain.
        var screens = s?.Screens?.Where(x => x is not null).ToList();
        return screens is { Count: > 0 } ? new Led3DSettings { Screens = screens } : null;
    }
}
