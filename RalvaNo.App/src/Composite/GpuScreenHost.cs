/*
 * Hosts a native child window inside WPF and builds a SwapChainPresenter on its handle through the
 * supplied start function. BuildWindowCore registers the window class once per process, creates
 * the child window and runs start. If start throws, the error is logged, StartFailed is raised
 * later on the dispatcher, and the window handle is still returned to WPF. DestroyWindowCore
 * disposes the presenter before destroying the window it renders into.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using RalvaNo.Media.Gpu;

namespace RalvaNo.App.Composite;

internal sealed class GpuScreenHost(GpuDevice device, Func<nint, SwapChainPresenter> start) : HwndHost
{
    public GpuDevice Device { get; } = device;
    public SwapChainPresenter? Presenter { get; private set; }
    public event Action? StartFailed;
    private const string ClassName = "RalvaNoGpuScreen";
    /// <summary>
    /// These are the Win32 styles WS_CHILD, WS_VISIBLE, WS_CLIPSIBLINGS and WS_CLIPCHILDREN.
    /// </summary>
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipSiblings = 0x04000000, WsClipChildren = 0x02000000;
    private const uint WmNcHitTest = 0x84;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    private delegate nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size, Style; public nint WndProc; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName; public string? ClassName; public nint SmallIcon;
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        Register();
        // The 16 by 16 size is only initial, because HwndHost resizes the child window to the
        // host's layout slot.
        var hwnd = CreateWindowEx(0, ClassName, string.Empty, WsChild | WsVisible | WsClipChildren | WsClipSiblings,
            0, 0, 16, 16, hwndParent.Handle, nint.Zero, GetModuleHandle(null), nint.Zero);
        try { Presenter = start(hwnd); }
        catch (Exception ex)
        {
            GpuDevice.Log?.Invoke("Tela na GPU indisponível: " + ex.Message);
            // The event is raised through BeginInvoke rather than directly, so handlers that stop
            // and remove this host run after BuildWindowCore has returned.
            Dispatcher.BeginInvoke(() => StartFailed?.Invoke());
        }
        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        Presenter?.Dispose();
        Presenter = null;
        DestroyWindow(hwnd.Handle);
    }

    /// <summary>
    /// The delegate is held in a static field so it stays alive while native code holds its
    /// function pointer.
    /// </summary>
    private static readonly WindowProc Procedure = WindowProcedure;
    private static nint WindowProcedure(nint hwnd, uint msg, nint wParam, nint lParam)
        => msg == WmNcHitTest ? (nint)(-1) : DefWindowProc(hwnd, msg, wParam, lParam);

    private static bool _registered;
    private static void Register()
    {
        if (_registered) return;
        var wc = new WndClassEx
        {
            Size = (uint)Marshal.SizeOf<WndClassEx>(), WndProc = Marshal.GetFunctionPointerForDelegate(Procedure),
            Instance = GetModuleHandle(null), ClassName = ClassName
        };
        RegisterClassEx(ref wc);
        _registered = true;
    }
}
