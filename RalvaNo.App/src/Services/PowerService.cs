using System.Runtime.InteropServices;

namespace RalvaNo.App.Services;

/// <summary>Energia: o Windows não desacelera o app, e com algo no ar a tela e o PC não dormem.</summary>
public static class PowerService
{
    private static bool? _live;

    /// <summary>
    /// Tira o processo do modo de eficiência (EcoQoS) e da redução do timer: janela do app em
    /// segundo plano não pode engasgar o vídeo.
    /// </summary>
    public static void Start()
    {
        var state = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1,
            ControlMask = ThrottlingExecutionSpeed | ThrottlingIgnoreTimerResolution,
            StateMask = 0, // zero in the mask bits = never throttle
        };
        // Older Windows lacks the class; the app then runs as before.
        SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
    }

    /// <summary>
    /// No ar: mantém a tela e o sistema acordados (SetThreadExecutionState); fora do ar, libera.
    /// O estado é da thread que chama: a da UI, que vive o app todo.
    /// </summary>
    public static void SetLive(bool live)
    {
        if (_live == live) return;
        _live = live;
        SetThreadExecutionState(EsContinuous | (live ? EsSystemRequired | EsDisplayRequired : 0));
    }

    private const int ProcessPowerThrottling = 4;
    private const uint ThrottlingExecutionSpeed = 0x1;
    private const uint ThrottlingIgnoreTimerResolution = 0x4;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private const uint EsContinuous = 0x80000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
