// Stand-in for the NDI SDK's .NET wrapper (NewTek.NDI.UTF, not served by any registry): the UTF-8
// strings the runtime takes and returns.
using System.Runtime.InteropServices;
using System.Text;

namespace NewTek.NDI;

public static class UTF
{
    /// <summary>A NUL-terminated UTF-8 copy in unmanaged memory; the caller frees it with Marshal.FreeHGlobal.</summary>
    public static IntPtr StringToUtf8(string managedString)
    {
        var bytes = Encoding.UTF8.GetBytes(managedString);
        var native = Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, native, bytes.Length);
        Marshal.WriteByte(native, bytes.Length, 0);
        return native;
    }

    /// <summary>Reads a NUL-terminated UTF-8 string the runtime owns; null for a null pointer.</summary>
    public static string? Utf8ToString(IntPtr nativeUtf8) => Marshal.PtrToStringUTF8(nativeUtf8);
}
