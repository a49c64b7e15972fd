/*
 * Lists the DirectShow video input devices and turns each of their capture modes into a playback
 * URL. List walks the monikers of the video-input category, and Read opens each one three ways:
 * its property bag for the friendly name, its display name for a unique path, and its filter for
 * the first output pin with IAMStreamConfig. Each capability and the current format arrive as
 * AM_MEDIA_TYPE pointers, which Formats parses into CaptureFormat entries with URLs from BuildUrl
 * and then frees. One names set is shared across a List call, so a second device with the same
 * friendly name is addressed by path. A device that fails keeps its error in its record instead of
 * throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace RalvaNo.Media.Capture;

/// <summary>Uma placa de captura vista pelo DirectShow: os modos que oferece e o que está em uso.</summary>
public sealed record DirectShowDevice(string FriendlyName, string DevicePath, IReadOnlyList<CaptureFormat> Formats,
    CaptureFormat? Current, string? Error);

/// <summary>
/// Enumeração das entradas de vídeo do DirectShow pela COM (ICreateDevEnum): nome, caminho
/// (o nome alternativo do dshow do FFmpeg, «@device_…»), modos do pino de captura e o modo atual.
/// </summary>
public static class DirectShowDevices
{
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    private static readonly Guid FormatVideoInfo = new("05589f80-c356-11ce-bf01-00aa0055595a");
    private static readonly Guid FormatVideoInfo2 = new("f72a76A0-eb0a-11d0-ace4-0000c0cc16ba");

    public static IReadOnlyList<DirectShowDevice> List()
    {
        var list = new List<DirectShowDevice>();
        // Friendly names seen so far in this enumeration, compared without case; Read adds to it,
        // so the first device keeps duplicate = false and later ones with the same name get true.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The system device enumerator is created from its CLSID; the throwOnError flag makes a
        // missing class throw rather than return null.
        var devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum, true)!)!;
        try
        {
            var category = VideoInputDeviceCategory;
            // S_FALSE with no enumerator: the category is empty.
            if (devEnum.CreateClassEnumerator(ref category, out var monikers, 0) != 0 || monikers == null) return list;
            try
            {
                var one = new IMoniker[1];
                // Next returns 0 only when it fetched the one moniker asked for, so the loop ends
                // at S_FALSE or any error; each moniker is released after Read, even when Read
                // throws.
                while (monikers.Next(1, one, IntPtr.Zero) == 0)
                    try { list.Add(Read(one[0], names)); }
                    finally { Marshal.ReleaseComObject(one[0]); }
            }
            finally { Marshal.ReleaseComObject(monikers); }
        }
        finally { Marshal.ReleaseComObject(devEnum); }
        return list;
    }

    /// <summary>
    /// URL de reprodução do dispositivo: «fmt://dshow?video=NOME&amp;framerate=…&amp;video_size=…»;
    /// um nome repetido usa o caminho do dispositivo. Tamanho, taxa e subtipo ausentes (0/null) ficam
    /// por conta do driver.
    /// </summary>
    public static string BuildUrl(string name, string devicePath, bool duplicate, int width, int height, int fps, string? subType)
    {
        var url = new StringBuilder("fmt://dshow?video=")
            .Append(Uri.EscapeDataString(duplicate && !string.IsNullOrEmpty(devicePath) ? devicePath : name));
        if (fps > 0) url.Append("&framerate=").Append(fps);
        // Size is added only when both sides are known, so a mode of 0 x 720 leaves the size to
        // the driver.
        if (width > 0 && height > 0) url.Append("&video_size=").Append(width).Append('x').Append(height);
        var option = (subType ?? string.Empty).ToUpperInvariant() switch
        {
            "MJPG" or "MJPEG" => "vcodec=mjpeg",
            "H264" => "vcodec=h264",
            "YUY2" => "pixel_format=yuyv422",
            "UYVY" => "pixel_format=uyvy422",
            "NV12" => "pixel_format=nv12",
            "I420" or "IYUV" => "pixel_format=yuv420p",
            "RGB24" => "pixel_format=bgr24",
            "RGB32" => "pixel_format=bgr0",
            _ => null,
        };
        if (option != null) url.Append('&').Append(option);
        return url.ToString();
    }

    private static DirectShowDevice Read(IMoniker moniker, HashSet<string> names)
    {
        var bagId = typeof(IPropertyBag).GUID;
        moniker.BindToStorage(null!, null, ref bagId, out var bagObject);
        var bag = (IPropertyBag)bagObject;
        string name;
        // A failed read or a value that is not a string gives "?"; the bag is released right away,
        // before the filter is bound.
        try { name = bag.Read("FriendlyName", out var value, IntPtr.Zero) == 0 ? value as string ?? "?" : "?"; }
        finally { Marshal.ReleaseComObject(bag); }
        // FFmpeg's dshow names a device uniquely by its moniker display name with ':' turned into '_'.
        CreateBindCtx(0, out var bindCtx);
        string display;
        try { moniker.GetDisplayName(bindCtx, null, out display); }
        finally { Marshal.ReleaseComObject(bindCtx); }
        var path = display.Replace(':', '_');
        // HashSet.Add returns false when the name was already taken, which marks this device as
        // the duplicate.
        var duplicate = !names.Add(name);

        var formats = new List<CaptureFormat>();
        CaptureFormat? current = null;
        object? filter = null;
        try
        {
            var filterId = typeof(IBaseFilter).GUID;
            // Binding the moniker to IBaseFilter creates the capture filter; the finally releases
            // it whether the read succeeds or throws.
            moniker.BindToObject(null!, null, ref filterId, out filter);
            var config = CaptureConfig((IBaseFilter)filter);
            // A filter with no configurable output pin still yields a record, with no modes and
            // the reason in Error.
            if (config == null) return new DirectShowDevice(name, path, formats, null, "sem pino de captura configurável");
            try
            {
                config.GetNumberOfCapabilities(out var count, out var size);
                // The caps buffer is sized by the reported size but never below 128 bytes; it is
                // reused for every index and freed once after the loop.
                var caps = Marshal.AllocCoTaskMem(Math.Max(size, 128));
                try
                {
                    for (var i = 0; i < count; i++)
                    {
                        // A failed index is skipped; a successful one hands over an AM_MEDIA_TYPE
                        // pointer that Formats takes ownership of and frees.
                        if (config.GetStreamCaps(i, out var type, caps) != 0) continue;
                        // VIDEO_STREAM_CONFIG_CAPS.MinFrameInterval is the fastest rate the mode takes.
                        var fastest = size >= 112 ? Marshal.ReadInt64(caps, 104) : 0;
                        // A mode equal to one already listed from an earlier capability is not
                        // added again.
                        foreach (var f in Formats(type, fastest, name, path, duplicate))
                            if (!formats.Contains(f)) formats.Add(f);
                    }
                }
                finally { Marshal.FreeCoTaskMem(caps); }
                // The current format is parsed with no fastest interval, so only its own rate
                // counts, and the first mode it yields is kept; a failing GetFormat leaves Current
                // null.
                if (config.GetFormat(out var now) == 0) current = Formats(now, 0, name, path, duplicate).FirstOrDefault();
            }
            finally { Marshal.ReleaseComObject(config); }
            return new DirectShowDevice(name, path, CaptureDevices.Sorted(formats), current, null);
        }
        catch (Exception ex)
        {
            // Any COM or parsing failure once name and path are known still returns a record, with
            // the modes gathered so far and the exception message.
            return new DirectShowDevice(name, path, CaptureDevices.Sorted(formats), current, ex.Message);
        }
        finally { if (filter != null) Marshal.ReleaseComObject(filter); }
    }

    /// <summary>O primeiro pino de saída com IAMStreamConfig (o pino de captura).</summary>
    private static IAMStreamConfig? CaptureConfig(IBaseFilter filter)
    {
        // A nonzero HRESULT from EnumPins means there is no pin enumerator, which is treated as no
        // capture pin.
        if (filter.EnumPins(out var pins) != 0) return null;
        try
        {
            var one = new IPin[1];
            while (pins.Next(1, one, IntPtr.Zero) == 0)
            {
                // Direction 1 is output, and the pin must also answer the cast to IAMStreamConfig,
                // which on a COM object is a QueryInterface; the matching pin is returned
                // unreleased and Read releases it through config.
                if (one[0].QueryDirection(out var direction) == 0 && direction == 1 && one[0] is IAMStreamConfig config)
                    return config;
                // Pins that don't match are released at once, so none is held as the loop moves
                // on.
                Marshal.ReleaseComObject(one[0]);
            }
            return null;
        }
        finally { Marshal.ReleaseComObject(pins); }
    }

    /// <summary>Os modos de um AM_MEDIA_TYPE (a taxa dele e, se maior, a mais rápida), liberando-o.</summary>
    private static List<CaptureFormat> Formats(IntPtr type, long fastest, string name, string path, bool duplicate)
    {
        var list = new List<CaptureFormat>();
        // Only the fixed AM_MEDIA_TYPE header is copied; the format block stays behind the Format
        // pointer and is read in place.
        var mt = Marshal.PtrToStructure<AmMediaType>(type);
        try
        {
            // VIDEOINFOHEADER: AvgTimePerFrame at 40, BITMAPINFOHEADER at 48; VIDEOINFOHEADER2 moves it to 72.
            var header = mt.FormatType == FormatVideoInfo ? 48 : mt.FormatType == FormatVideoInfo2 ? 72 : -1;
            // An unknown format type, a missing block, or one too short to hold the width and
            // height fields yields no modes, and the pointers are still freed.
            if (header < 0 || mt.Format == IntPtr.Zero || mt.FormatSize < header + 12) return list;
            var width = Marshal.ReadInt32(mt.Format, header + 4);
            // Height is taken as absolute because a bitmap header gives it negative for a top-down
            // image.
            var height = Math.Abs(Marshal.ReadInt32(mt.Format, header + 8));
            var subType = SubType(mt.SubType);
            // The mode's own AvgTimePerFrame, read at offset 40 for either header type, is tried
            // first, then the fastest interval from the caps.
            foreach (var interval in new[] { Marshal.ReadInt64(mt.Format, 40), fastest })
            {
                // Intervals are in 100 ns units: 333333 gives 30 fps.
                var fps = interval > 0 ? (int)Math.Round(10_000_000.0 / interval) : 0;
                // A zero interval or a rate already added for this mode is skipped, so equal rates
                // give one entry; 333333 and 166667 give 30 and 60 fps, two entries.
                if (fps <= 0 || list.Any(f => f.FrameRate == fps)) continue;
                list.Add(new CaptureFormat(BuildUrl(name, path, duplicate, width, height, fps, subType), width, height, fps, subType));
            }
        }
        finally
        {
            // The format block and the optional IUnknown are freed along with the structure
            // itself, so the pointer passed in must not be used after this call.
            if (mt.Format != IntPtr.Zero) Marshal.FreeCoTaskMem(mt.Format);
            if (mt.Unk != IntPtr.Zero) Marshal.Release(mt.Unk);
            Marshal.FreeCoTaskMem(type);
        }
        return list;
    }

    /// <summary>O FOURCC do subtipo; os RGB do DirectShow não têm FOURCC e vão pelo nome.</summary>
    private static string SubType(Guid subType)
    {
        // Guid.ToString gives the lowercase dashed form, so s[..8] is the GUID's first field, the
        // part passed on as the FOURCC.
        var s = subType.ToString();
        if (s.StartsWith("e436eb7d", StringComparison.OrdinalIgnoreCase)) return "RGB24";
        if (s.StartsWith("e436eb7e", StringComparison.OrdinalIgnoreCase)) return "RGB32";
        return CaptureDevices.ReadableSubType(s[..8]);
    }

    /// <summary>
    /// CreateBindCtx supplies the bind context GetDisplayName needs; Read releases it right after
    /// the name is read.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    /// <summary>
    /// Sequential layout mirrors AM_MEDIA_TYPE so PtrToStructure can read it; the order and size of
    /// the fields must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AmMediaType
    {
        public Guid MajorType, SubType;
        public int FixedSizeSamples, TemporalCompression, SampleSize;
        public Guid FormatType;
        public IntPtr Unk;
        public int FormatSize;
        public IntPtr Format;
    }

    /// <summary>
    /// These interfaces declare the vtable slots up to the last method called, in order;
    /// PreserveSig returns the raw HRESULT, so callers compare with 0 instead of catching
    /// exceptions.
    /// </summary>
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig] int CreateClassEnumerator(ref Guid category, out IEnumMoniker? monikers, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string name, out object value, IntPtr errorLog);
    }

    // Vtable order: IPersist and IMediaFilter come before EnumPins; only EnumPins is called.
    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBaseFilter
    {
        [PreserveSig] int GetClassID(out Guid id);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long start);
        [PreserveSig] int GetState(int timeout, out int state);
        [PreserveSig] int SetSyncSource(IntPtr clock);
        [PreserveSig] int GetSyncSource(out IntPtr clock);
        [PreserveSig] int EnumPins(out IEnumPins pins);
    }

    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumPins
    {
        [PreserveSig] int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] pins, IntPtr fetched);
    }

    // Vtable order up to QueryDirection (PINDIR_OUTPUT = 1).
    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPin
    {
        [PreserveSig] int Connect(IntPtr pin, IntPtr type);
        [PreserveSig] int ReceiveConnection(IntPtr pin, IntPtr type);
        [PreserveSig] int Disconnect();
        [PreserveSig] int ConnectedTo(out IntPtr pin);
        [PreserveSig] int ConnectionMediaType(IntPtr type);
        [PreserveSig] int QueryPinInfo(IntPtr info);
        [PreserveSig] int QueryDirection(out int direction);
    }

    /// <summary>
    /// Slot order matters here too: GetStreamCaps must stay fourth for calls to reach the right
    /// method.
    /// </summary>
    [ComImport, Guid("C6E13340-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMStreamConfig
    {
        [PreserveSig] int SetFormat(IntPtr type);
        [PreserveSig] int GetFormat(out IntPtr type);
        [PreserveSig] int GetNumberOfCapabilities(out int count, out int size);
        [PreserveSig] int GetStreamCaps(int index, out IntPtr type, IntPtr caps);
    }
}
