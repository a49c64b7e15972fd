using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using RalvaNo.Core.Licensing;

namespace RalvaNo.Media.Licensing;

/// <summary>Stable per-installation id: a hash of the Windows machine GUID. No native dependencies.</summary>
public sealed class WindowsMachineId : IMachineIdProvider
{
    private string? _cached;

    public string GetMachineId()
    {
        // The id is computed once per instance; the registry is not read again.
        if (_cached is not null) return _cached;
        string raw;
        try
        {
            // 64-bit value regardless of process bitness — the 32-bit view of HKLM would
            // otherwise redirect to a different node (WOW6432Node) and change the id.
            using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hkcu.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { raw = Environment.MachineName; }
        // The fixed prefix keeps this hash from matching a plain SHA-256 of the same GUID; only
        // the first 32 hex characters (128 bits) are kept.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ralvano:" + raw));
        _cached = Convert.ToHexString(hash)[..32];
        return _cached;
    }

    public string GetMachineName() => Environment.MachineName;
}
