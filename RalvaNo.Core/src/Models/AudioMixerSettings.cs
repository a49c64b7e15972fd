/*
 * Holds the audio mixer's configurable state: output buses, inputs, and each input's per-bus
 * sends. The lookups by bus id create and append a default entry when none exists, so reading
 * settings through them can grow the lists. Normalize repairs settings whose lists were replaced
 * or edited by filling in a bus for every AudioBusId and restoring a program input at the front.
 */
namespace RalvaNo.Core.Models;

public sealed class AudioBusSettings
{
    public AudioBusId Id { get; set; }
    public double Volume { get; set; } = 1;
    public bool Mute { get; set; }
    public string? OutputDevice { get; set; }
}

public sealed class AudioSend
{
    public AudioBusId Bus { get; set; }
    public bool Enabled { get; set; }
    public double Volume { get; set; } = 1;
    public int LeftChannel { get; set; }
    public int RightChannel { get; set; } = 1;
}

public sealed class AudioInputSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public double Volume { get; set; } = 1;
    public bool Loopback { get; set; }
    public bool IsProgram { get; set; }
    public bool Mute { get; set; }
    public List<AudioSend> Sends { get; set; } = new();

    /// <summary>
    /// Returns the first send for the bus; when none exists it appends a disabled send at volume 1
    /// on channels 0 and 1, so calling it mutates Sends. Any duplicate sends after the first are
    /// left untouched.
    /// </summary>
    public AudioSend SendFor(AudioBusId bus)
    {
        AudioSend? send = Sends.FirstOrDefault(x => x.Bus == bus);
        if (send is null)
        {
            send = new AudioSend { Bus = bus };
            Sends.Add(send);
        }

        return send;
    }

    /// <summary>
    /// Builds a fresh program input with its own new Id on each call: loopback, flagged IsProgram,
    /// and routed, enabled, to Master on channels 0 and 1.
    /// </summary>
    public static AudioInputSettings Program()
    {
        return new AudioInputSettings
        {
            Name = "Programa",
            IsProgram = true,
            Loopback = true,
            Sends =
            {
                new AudioSend { Bus = AudioBusId.Master, Enabled = true, LeftChannel = 0, RightChannel = 1 },
            },
        };
    }
}

public sealed class AudioMixerSettings
{
    public List<AudioBusSettings> Buses { get; set; } = DefaultBuses();
    public List<AudioInputSettings> Inputs { get; set; } = new() { AudioInputSettings.Program() };

    /// <summary>
    /// One default bus per AudioBusId value, in enum order, at volume 1 and unmuted.
    /// </summary>
    public static List<AudioBusSettings> DefaultBuses()
    {
        return Enum.GetValues<AudioBusId>().Select(id => new AudioBusSettings { Id = id }).ToList();
    }

    /// <summary>
    /// Same get-or-create rule as SendFor: the first match wins, and a missing bus is appended with
    /// default settings.
    /// </summary>
    public AudioBusSettings Bus(AudioBusId id)
    {
        AudioBusSettings? bus = Buses.FirstOrDefault(x => x.Id == id);
        if (bus is null)
        {
            bus = new AudioBusSettings { Id = id };
            Buses.Add(bus);
        }

        return bus;
    }

    /// <summary>
    /// Missing buses are appended at the end, so after this call the list order can differ from
    /// enum order. A program input is inserted at index 0 only when no input has IsProgram, so
    /// repeated calls add nothing.
    /// </summary>
    public void Normalize()
    {
        foreach (AudioBusId id in Enum.GetValues<AudioBusId>())
        {
            Bus(id);
        }

        if (!Inputs.Any(i => i.IsProgram))
        {
            Inputs.Insert(0, AudioInputSettings.Program());
        }
    }
}
