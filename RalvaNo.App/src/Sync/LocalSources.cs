using RalvaNo.App.Services;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Ndi;

namespace RalvaNo.App.Sync;

/// <summary>
/// Gathers device inventories for the current machine — monitors, capture
/// devices, NDI sources and audio inputs — into a <see cref="LocalResources"/>
/// snapshot. Monitors are read on the calling thread; the remaining devices
/// are enumerated on a background STA thread, and the result is handed back
/// through the supplied dispatcher.
/// </summary>
public static class LocalSources
{
    /// <summary>
    /// Time of the first gather. NDI discovery needs some time before sources
    /// show up, so until <see cref="NdiWarmUp"/> has passed since the first
    /// gather, the NDI part of the snapshot is flagged as not yet reliable.
    /// </summary>
    private static DateTime? s_firstGather;
    private static readonly TimeSpan NdiWarmUp = TimeSpan.FromSeconds(3);

    public static void Gather(System.Windows.Threading.Dispatcher dispatcher, Action<LocalResources> done)
    {
        // Monitor indexes are zero-based; Number shows them one-based, so index 0 becomes screen
        // 1.
        var screens = MonitorService.GetMonitors().Select(m => new LocalScreen
        {
            Number = m.Index + 1,
            X = m.Left,
            Y = m.Top,
            Width = m.Width,
            Height = m.Height
        }).ToList();

        // Set only on the first call, so the warm-up window is measured once from the first gather
        // and later calls never restart it.
        s_firstGather ??= DateTime.UtcNow;
        bool ndiReady = DateTime.UtcNow - s_firstGather.Value >= NdiWarmUp;

        var thread = new Thread(() =>
        {
            var r = new LocalResources { Platform = "Windows", NdiReady = ndiReady };
            r.Screens.AddRange(screens);

            try
            {
                foreach (var d in CaptureDevices.List())
                {
                    var c = new LocalCapture { Name = d.FriendlyName, Url = d.DefaultUrl };
                    foreach (var f in d.Formats)
                        c.Formats.Add(new LocalCaptureFormat { Width = f.Width, Height = f.Height, Fps = f.FrameRate, Url = f.Url });
                    r.Captures.Add(c);
                }
            }
            catch { /* capture enumeration is best-effort */ }

            try
            {
                if (NdiRuntime.IsAvailable)
                    r.NdiSources.AddRange(NdiDiscovery.Snapshot(0).Select(e => e.Name));
            }
            catch { /* NDI discovery is best-effort */ }

            try
            {
                r.AudioInputs.AddRange(AudioDeviceCatalog.Capture().Select(a => a.Name));
            }
            catch { /* audio enumeration is best-effort */ }

            // The callback runs on the dispatcher's thread, never on this worker, so done can
            // touch UI state; r is always delivered, even when every section failed.
            dispatcher.BeginInvoke(() => done(r));
        })
        {
            // A background thread does not keep the process alive if the app exits
            // mid-enumeration.
            IsBackground = true,
            Name = "RalvaNo sync devices"
        };
        // Device enumeration here is COM-based, so the worker runs in a single-threaded apartment;
        // it must be set before Start, which throws if called afterwards.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
