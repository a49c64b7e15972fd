using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalvaNo.App.Services;

/// <summary>Pisca a janela na barra de tarefas até o operador voltar para ela (FlashWindowEx).</summary>
public static class FlashWindow
{
    public static void Flash(Window window)
    {
        // Already in front: nothing to call attention to.
        if (window.IsActive) return;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = FlashwAll | FlashwTimerNoFg,
            uCount = uint.MaxValue,
        };
        FlashWindowEx(ref info);
    }

    private const uint FlashwAll = 0x3;
    private const uint FlashwTimerNoFg = 0xC;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);
}
