using System.Runtime.InteropServices;
using Flyleaf.FFmpeg;

namespace RalvaNo.Media.Video;

/// <summary>
/// Decodificação por hardware via D3D11VA (AVHWDeviceType 7).
/// </summary>
internal static class D3D11Va
{
    /// <summary>
    /// Called from native code with a GCHandle to the lock object; the matching Unlock must run on
    /// the same thread, since Monitor.Exit throws otherwise.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void Lock(void* context) => Monitor.Enter(GCHandle.FromIntPtr((nint)context).Target!);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void Unlock(void* context) => Monitor.Exit(GCHandle.FromIntPtr((nint)context).Target!);

    /// <summary>
    /// avcodec_get_hw_config lista as configs suportadas pelo codec.
    /// </summary>
    public static unsafe bool Supports(AVCodec* codec)
    {
        // The config list is indexed from zero and ends with a null entry, so the loop stops on
        // the first null.
        for (var i = 0; ; i++)
        {
            var c = Raw.avcodec_get_hw_config(codec, i);
            if ((nint)c == 0) return false;
            // Bit 1 of methods is the hw-device-context method; other methods for D3D11VA are not
            // accepted here.
            if (c->device_type == AVHWDeviceType.D3d11va && ((int)c->methods & 1) != 0) return true;
        }
    }
}
