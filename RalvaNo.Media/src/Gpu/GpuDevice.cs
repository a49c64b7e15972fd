using System.Runtime.InteropServices;
using RalvaNo.Core.Models;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// The Direct3D 11 device video is mixed on, and the one shared copy of the "is there a GPU"
/// state the settings panel reads. There is one device for the whole process.
///
/// <para>Creation is the part a machine can refuse: a virtual machine, a headless session, or
/// a driver fault answers <c>D3D11CreateDevice</c> with a failure. A device can also be lost
/// later (driver crash, display mode reset): when a call fails with anything that reads as
/// device loss (<see cref="IsLost"/>), <see cref="Fail"/> marks the device dead, the message
/// is logged, and the caller rebuilds on the CPU path. The session never stops.</para>
/// </summary>
public sealed class GpuDevice
{
    private static readonly object Gate = new();
    private static GpuDevice? _current;
    /// <summary>
    /// _made keeps the last device created even while Current is null, so turning GPU mixing back
    /// on reuses it instead of recreating it.
    /// </summary>
    private static GpuDevice? _made;
    private static int _generation;

    /// <summary>
    /// The status starts on CPU until Configure runs.
    /// </summary>
    private static string _statusText = "Vídeo: CPU";
    private static string _statusDetail = "A placa de vídeo ainda não foi verificada.";
    private static bool _statusWarning;

    // Feature level 11.1 first, then 11.0 alone for drivers that refuse the list.
    private static readonly FeatureLevel[] Levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
    private static readonly FeatureLevel[] Level110 = [FeatureLevel.Level_11_0];

    private volatile bool _failed;

    // The fence that proves the GPU has completed everything queued before a mark: a
    // monotonic 64-bit counter signalled on the immediate context (as ID3D11DeviceContext4).
    // Null when the device does not offer ID3D11Device5.
    private readonly ID3D11DeviceContext4? _context4;
    private readonly ID3D11Fence? _fence;
    private ulong _fenceValue;
    private volatile bool _fenceBroken;

    /// <summary>The device, or <see langword="null"/> when the renderer must keep to the CPU path.</summary>
    public static GpuDevice? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Bumped every time <see cref="Current"/> changes — how an output finds out mid-run and
    /// releases frame buffers it owns in the other currency.
    /// </summary>
    public static int Generation => Volatile.Read(ref _generation);

    /// <summary>What "Vídeo:" reports on the mix page, and why.</summary>
    public static string StatusText { get { lock (Gate) return _statusText; } }
    public static string StatusDetail { get { lock (Gate) return _statusDetail; } }

    /// <summary>True when the device failed and the video fell back to the CPU.</summary>
    public static bool StatusWarning { get { lock (Gate) return _statusWarning; } }

    /// <summary>Raised (on the caller's thread) when the device appears or disappears.</summary>
    public static event Action? Changed;

    /// <summary>Receives a one-line account of device drops and creation failures.</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// The settings-panel switch. Turning video GPU mixing OFF drops the device at once, so
    /// every renderer falls back to its CPU path. Turning it ON reuses the device already made
    /// when it has not failed, or creates a new one; when creation fails the CPU path is kept
    /// and the status text records why.
    /// </summary>
    public static void Configure(bool enabled)
    {
        lock (Gate)
        {
            if (!enabled)
            {
                SetCurrent(null, "Vídeo: CPU", "A montagem do vídeo na placa de vídeo (GPU) está desligada na aba Saídas.", false);
            }
            else if (_made is { IsFailed: false } device)
            {
                SetCurrent(device, "Vídeo: GPU " + device.AdapterName, device.Detail, false);
            }
            else
            {
                // A device that has failed is never reused; a new one is created in its place.
                var made = TryCreate(false, out var reason);
                if (made is null)
                {
                    SetCurrent(null, "Vídeo: CPU (sem placa de vídeo compatível)", "O vídeo é montado na CPU: " + reason + ".", false);
                    Log?.Invoke("GPU indisponível: " + reason);
                }
                else
                {
                    _made = made;
                    SetCurrent(made, "Vídeo: GPU " + made.AdapterName, made.Detail, false);
                    Log?.Invoke($"GPU: {made.AdapterName} ({made.FeatureLevel}){(made.HasVideo ? "" : ", sem suporte a vídeo")}");
                }
            }
        }
        // Changed is raised outside Gate so that handlers that read the status properties or call
        // Configure cannot deadlock.
        Changed?.Invoke();
    }

    /// <summary>Test seam: installs a device without the settings store.</summary>
    internal static void UseForTests(GpuDevice? device)
    {
        lock (Gate) SetCurrent(device, device is null ? "Vídeo: CPU" : "Vídeo: GPU " + device.AdapterName, "testes", false);
        Changed?.Invoke();
    }

    private static void SetCurrent(GpuDevice? device, string text, string detail, bool warning)
    {
        _statusText = text;
        _statusDetail = detail;
        _statusWarning = warning;
        // Status text always updates, but Generation only moves when the device itself changes, so
        // outputs do not release buffers needlessly.
        if (ReferenceEquals(_current, device)) return;
        Volatile.Write(ref _current, device);
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// The lock every D3D11 call on this device is serialised under. <c>ID3D11Device</c>'s
    /// resource creation is free-threaded but <c>ID3D11DeviceContext</c> is NOT, and several
    /// threads create and recycle textures while the display compositors draw.
    /// </summary>
    public object Sync { get; } = new();

    private GpuDevice(ID3D11Device device, string adapterName, bool isSoftware, bool hasVideo)
    {
        Device = device;
        Context = device.ImmediateContext;
        AdapterName = adapterName;
        IsSoftware = isSoftware;
        HasVideo = hasVideo;
        FeatureLevel = device.FeatureLevel;

        // A GPU that cannot sample the packed YUV 4:2:2 textures takes the rows on the CPU
        // instead — the renderer degrades per source, not to nothing.
        TakesPacked422 = Samples(device, Format.G8R8_G8B8_UNorm) && Samples(device, Format.R8G8_B8G8_UNorm);

        Shaders = new GpuShaders(device);
        PremultipliedBlend = device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));
        AddBlend           = device.CreateBlendState(new BlendDescription(Blend.One, Blend.One, Blend.One, Blend.InverseSourceAlpha));
        ScreenBlend        = device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceColor, Blend.One, Blend.InverseSourceAlpha));
        MultiplyBlend      = device.CreateBlendState(new BlendDescription(Blend.DestinationColor, Blend.InverseSourceAlpha, Blend.One, Blend.InverseSourceAlpha));
        NoBlend            = device.CreateBlendState(BlendDescription.Opaque);
        NoCull = device.CreateRasterizerState(RasterizerDescription.CullNone);
        Linear = device.CreateSamplerState(SamplerDescription.LinearClamp);
        Point = device.CreateSamplerState(SamplerDescription.PointClamp);
        Uniforms = device.CreateBuffer((uint)System.Runtime.CompilerServices.Unsafe.SizeOf<LayerUniforms>(), BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic, CpuAccessFlags.Write);
        Textures = new SlotTextures(this);

        // The handle pins a reference to Sync for SyncHandle and is never freed in the code shown.
        _syncHandle = GCHandle.Alloc(Sync);

        // The frame-ready fence, signalled through the immediate context's
        // ID3D11DeviceContext4 interface when the device offers one.
        try
        {
            using var device5 = device.QueryInterfaceOrNull<ID3D11Device5>();
            // The fence needs both ID3D11Device5 to create it and ID3D11DeviceContext4 to signal
            // it; missing either leaves both unused.
            _context4 = device5 is null ? null : Context.QueryInterfaceOrNull<ID3D11DeviceContext4>();
            _fence    = _context4 is null ? null : device5!.CreateFence(0, FenceFlags.None);
        }
        catch
        {
            // Only the fence is cleared here; _context4 may still be set, and Mark and WaitFor
            // check both.
            _fence = null;   // graceful: the composite thread falls back to its fixed wait
        }
    }

    /// <summary>
    /// Advances the "everything up to here is complete" counter and signals the new value on
    /// the immediate context, after every command already queued there. Returns the value
    /// (zero when no fence backs this device or the fence has failed). Call under
    /// <see cref="Sync"/>, after the last copy the mark must cover is queued.
    /// </summary>
    internal ulong Mark()
    {
        if (_fence is null || _context4 is null || _fenceBroken) return 0;
        try
        {
            // The counter only grows, so every mark is larger than any earlier one, and 0 is kept
            // free to mean "no mark".
            var value = ++_fenceValue;
            _context4.Signal(_fence, value);
            return value;
        }
        catch
        {
            // After a failed signal the fence is abandoned for good and every later Mark returns
            // 0.
            _fenceBroken = true;
            return 0;
        }
    }

    /// <summary>An opaque GC handle to <see cref="Sync"/>, valid for the device's lifetime.</summary>
    internal nint SyncHandle => GCHandle.ToIntPtr(_syncHandle);

    /// <summary>
    /// Blocks until the GPU has finished every copy the mark covers. Bounded: past the
    /// timeout — or when the fence cannot be read — the call returns false, and from then on
    /// the fence is no longer used.
    /// </summary>
    internal bool WaitFor(ulong mark, EventWaitHandle wake, int milliseconds)
    {
        var fence = _fence;
        if (fence is null || mark == 0 || _fenceBroken) return false;
        try
        {
            // This fast path avoids arming the event when the copy has already finished.
            if (fence.CompletedValue >= mark) return true;
            // The event is reset before arming, so a stale signal from an earlier wait cannot
            // satisfy this one.
            wake.Reset();
            fence.SetEventOnCompletion(mark, wake);
            if (wake.WaitOne(milliseconds)) return true;
            // No signal inside the bound: the GPU may be device-removed or stuck, so fence
            // reads END here.
        }
        catch { /* falls through to broken */ }
        // A timeout and a thrown error end the same way: the fence is not used again for this
        // device.
        _fenceBroken = true;
        return false;
    }

    private readonly GCHandle _syncHandle;

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public string AdapterName { get; }

    /// <summary>True for the software (WARP) device.</summary>
    public bool IsSoftware { get; }

    /// <summary>Whether the device was created with video support.</summary>
    public bool HasVideo { get; }

    public FeatureLevel FeatureLevel { get; }

    /// <summary>
    /// Whether the adapter can sample the packed YUV 4:2:2 textures (G8R8_G8B8 / R8G8_B8G8)
    /// rather than needing the rows rebuilt on the CPU first.
    /// </summary>
    public bool TakesPacked422 { get; }

    private static bool Samples(ID3D11Device device, Format format)
    {
        try
        {
            // 0x20 and 0x200 are the Texture2D and ShaderSample support bits; both must be
            // present.
            const int needed = 0x20 /* Texture2D */ | 0x200 /* ShaderSample */;
            return ((int)device.CheckFormatSupport(format) & needed) == needed;
        }
        catch { return false; }
    }

    public bool IsFailed => _failed;

    /// <summary>The compiled shader programs and their fixed input layouts.</summary>
    internal GpuShaders Shaders { get; }

    /// <summary>Premultiplied "over".</summary>
    internal ID3D11BlendState PremultipliedBlend { get; }

    /// <summary>The blend states of the other layer modes.</summary>
    internal ID3D11BlendState AddBlend { get; }
    internal ID3D11BlendState ScreenBlend { get; }
    internal ID3D11BlendState MultiplyBlend { get; }
    internal ID3D11BlendState NoBlend { get; }

    /// <summary>The blend state a layer is composited with.</summary>
    internal ID3D11BlendState BlendFor(BlendMode mode) => mode switch
    {
        BlendMode.Add => AddBlend,
        BlendMode.Screen => ScreenBlend,
        BlendMode.Multiply => MultiplyBlend,
        _ => PremultipliedBlend,
    };

    /// <summary>
    /// Whether a render target of this size can be created at all — a software renderer or
    /// an older card may refuse a large one.
    /// </summary>
    public bool CanAllocate(int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        try
        {
            // The probe texture is released at once; it only tests whether creation succeeds at
            // this size.
            using var probe = Device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                null, BindFlags.ShaderResource | BindFlags.RenderTarget,
                ResourceOptionFlags.None, ResourceUsage.Default, CpuAccessFlags.None);
            return true;
        }
        catch { return false; }
    }

    internal ID3D11RasterizerState NoCull { get; }
    internal ID3D11SamplerState Linear { get; }
    internal ID3D11SamplerState Point { get; }
    internal ID3D11Buffer Uniforms { get; }

    /// <summary>The per-slot-rotation render targets, source-sized — GpuLayers' storage.</summary>
    internal SlotTextures Textures { get; }

    private string Detail =>
        "O vídeo é montado na placa de vídeo " + AdapterName + " (Direct3D 11): as camadas do PGM, PVW, saídas auxiliares, monitor de input e miniaturas. O HAP é decodificado na placa, e H.264, HEVC, VP9 e AV1 também, quando a placa decodifica o perfil do vídeo (senão, na CPU).";

    /// <summary>Serialised by the caller's own lock — the same discipline as <see cref="Context"/>.</summary>
    internal unsafe void SetUniforms(in LayerUniforms u)
    {
        var map = Context.Map(Uniforms, MapMode.WriteDiscard, MapFlags.None);
        System.Runtime.CompilerServices.Unsafe.Write(map.DataPointer.ToPointer(), u);
        Context.Unmap(Uniforms);
    }

    /// <summary>
    /// True when an exception means the device is dead: a
    /// <see cref="SharpGen.Runtime.SharpGenException"/> anywhere in the chain carrying a
    /// device-removed, hung, reset or driver-internal error, or — as a last resort — the
    /// device's own <c>DeviceRemovedReason</c> reporting a failure.
    /// </summary>
    public bool IsLost(Exception error)
    {
        for (var scan = error; scan is not null; scan = scan.InnerException)
        {
            if (scan is SharpGen.Runtime.SharpGenException com)
            {
                // These HRESULTs are DXGI device-removed, hung, reset and driver-internal errors.
                var code = unchecked((uint)com.ResultCode.Code);
                if (code is 0x887A0005 or 0x887A0006 or 0x887A0007 or 0x887A0020)
                    return true;
            }
        }

        // When no code in the chain matches, the device itself is asked; if even that query
        // throws, the device is treated as lost.
        try { return Device.DeviceRemovedReason.Failure; }
        catch { return true; }
    }

    /// <summary>Marks the device dead, records why, and tells the settings panel — once.</summary>
    public void Fail(Exception error)
    {
        lock (Gate)
        {
            // Only the first failure logs and changes the status, however many threads report the
            // loss.
            if (_failed) return;
            _failed = true;
            string which;
            try
            {
                var removed = Device.DeviceRemovedReason;
                which = removed.Failure ? "dispositivo removido (" + removed.Description + ")" : "dispositivo ok";
            }
            catch { which = "dispositivo inacessível"; }
            Log?.Invoke($"GPU falhou ({which}): {error}");

            // A removed device must say it is gone on the mix page.
            if (ReferenceEquals(_current, this))
                SetCurrent(null, $"Vídeo: CPU (a GPU falhou às {DateTime.Now:HH:mm})",
                    $"A placa de vídeo {AdapterName} parou de responder ({which}); o vídeo passou a ser montado na CPU sem interromper o programa. " +
                    "Para tentar a GPU de novo, desligue e ligue a opção na aba Saídas. Detalhes em logs\\gpu.log.", true);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A software (WARP) device with the same shaders. It is never made the
    /// <see cref="Current"/> device and never touches the settings store. Throws, with the
    /// reason, when it cannot be created.
    /// </summary>
    internal static GpuDevice CreateWarp()
        => TryCreate(true, out var failure) ?? throw new InvalidOperationException(failure);

    private static GpuDevice? TryCreate(bool warp, out string reason)
    {
        reason = "";
        IDXGIAdapter1? adapter = null;
        try
        {
            var companion = "WARP";
            if (!warp)
            {
                adapter = PickAdapter(out reason);
                if (adapter is null) return null;   // no hardware adapter — the end of the story
                companion = adapter.Description1.Description.Trim();
            }

            // Hardware needs an explicit adapter, so the DRIVER TYPE must be UNKNOWN —
            // passing HARDWARE with an adapter fails as an invalid argument.
            var type = warp ? DriverType.Warp : DriverType.Unknown;
            ID3D11Device? raw = null;
            bool expressFlip = true;
            // Tried in order: video support with 11.1, then video support with 11.0 only, then the
            // same two without video support; the first success wins.
            foreach (var (createFlags, createLevels) in new (DeviceCreationFlags flags, FeatureLevel[] levels)[]
            {
                (DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, Levels),   // .VideoSupport is what HAP/NV12 need
                (DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, Level110),
                (DeviceCreationFlags.BgraSupport, Levels),
                (DeviceCreationFlags.BgraSupport, Level110),
            })
            {
                if (D3D11.D3D11CreateDevice(adapter, type, createFlags, createLevels, out raw).Success && raw is not null)
                {
                    // HasVideo records whether the device that succeeded was one of the attempts
                    // with video support.
                    expressFlip = (createFlags & DeviceCreationFlags.VideoSupport) != 0;   // created with video support
                    break;
                }
                // raw is reset so a failed attempt cannot leave a value that the null check after
                // the loop would accept.
                raw = null;
            }

            if (raw is null)
            {
                reason = "a placa " + companion + " não aceitou o Direct3D 11 (nível 11_0)";
                return null;
            }

            // Worker threads create textures while the display thread renders. Resource
            // creation is free-threaded; use of the immediate context is ours to serialise
            // (GpuDevice.Sync), and the multithread lock is the belt to that brace.
            using (var multithread = raw.QueryInterfaceOrNull<ID3D11Multithread>())
                multithread?.SetMultithreadProtected(true);

            try { return new GpuDevice(raw, companion, warp, expressFlip); }
            catch (Exception shaderError)
            {
                // If the constructor throws, the raw device is disposed here because no GpuDevice
                // owns it.
                raw.Dispose();
                reason = $"a placa {companion} não preparou os shaders ({shaderError.Message})";
                return null;
            }
        }
        catch (Exception exception)
        {
            reason = "erro ao abrir o Direct3D 11 (" + exception.Message + ")";
            return null;
        }
        finally
        {
            // The adapter is released on every path, since the created device holds its own
            // reference to it.
            adapter?.Dispose();
        }
    }

    /// <summary>
    /// The adapter to use: explicitly the high-performance one (the graphics card, not the
    /// integrated GPU a laptop would otherwise get), hardware and non-WARP only.
    /// </summary>
    private static IDXGIAdapter1? PickAdapter(out string reason)
    {
        reason = "só há o adaptador de vídeo de software do Windows (sem driver de placa de vídeo, máquina virtual ou acesso remoto)";
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        using var factory6 = factory.QueryInterfaceOrNull<IDXGIFactory6>();
        // At most 16 adapters are enumerated; the first failure or null ends the scan.
        for (uint i = 0; i < 16; i++)
        {
            IDXGIAdapter1? candidate;
            var got = factory6 is not null
                ? factory6.EnumAdapterByGpuPreference(i, GpuPreference.HighPerformance, out candidate)
                : factory.EnumAdapters1(i, out candidate);
            if (got.Failure || candidate is null) break;

            var info = candidate.Description1;
            var software = (info.Flags & AdapterFlags.Software) != 0
                || info.VendorId == 0x1414 && info.DeviceId == 0x8C;   // Microsoft Basic Render Driver
            // Software adapters are disposed and skipped, so only a hardware adapter can be
            // returned.
            if (software) { candidate.Dispose(); continue; }

            return candidate;   // returned alive — the factory dispose does not release it
        }
        return null;
    }
}
