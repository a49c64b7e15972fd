// Stand-in for the virtual camera driver: the driver (a camera source DLL registered with regsvr32)
// is a device and is not part of this repository. Where its folder is absent these members report
// that (IsBundled and IsInstalled false, Install returns ERROR_FILE_NOT_FOUND) and do nothing else.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// Instala e remove o driver da câmera virtual que vem na pasta <c>vcam</c> do aplicativo. A
/// instalação precisa de administrador: o aplicativo se chama de novo elevado
/// (<see cref="RunElevated"/>) e sai com o código de <see cref="Install"/>.
/// </summary>
public static class VirtualCameraDriver
{
    private const string InstalledKey = @"SOFTWARE\RalvaNo\VirtualCamera";
    private const int FileNotFound = 2;

    public static string BundledDir => Path.Combine(AppContext.BaseDirectory, "vcam");

    public static bool IsBundled => DriverFiles(BundledDir).Any();

    public static bool IsInstalled => InstalledFiles().Any(File.Exists);

    /// <summary>Registra as DLLs da pasta; devolve 0 ou o código do regsvr32 que falhou.</summary>
    public static int Install(string dir)
    {
        try
        {
            var files = DriverFiles(dir).ToArray();
            if (files.Length == 0) return FileNotFound;
            foreach (var file in files)
                if (RegSvr32(file, unregister: false) is var code and not 0) return code;
            using var key = Registry.LocalMachine.CreateSubKey(InstalledKey);
            key.SetValue("Files", files, RegistryValueKind.MultiString);
            return 0;
        }
        catch (Exception) { return 1; }
    }

    /// <summary>Tira o registro das DLLs instaladas; devolve 0 ou o último código de falha.</summary>
    public static int Uninstall()
    {
        try
        {
            var result = 0;
            foreach (var file in InstalledFiles().Where(File.Exists))
                if (RegSvr32(file, unregister: true) is var code and not 0) result = code;
            Registry.LocalMachine.DeleteSubKeyTree(InstalledKey, throwOnMissingSubKey: false);
            return result;
        }
        catch (Exception) { return 1; }
    }

    /// <summary>Roda este aplicativo como administrador com os argumentos dados e espera; false se recusado ou falhou.</summary>
    public static bool RunElevated(string args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi);
            if (process is null) return false;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }   // o usuário recusou a elevação
    }

    private static IEnumerable<string> DriverFiles(string dir)
        => Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.dll") : [];

    private static string[] InstalledFiles()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(InstalledKey);
            return key?.GetValue("Files") as string[] ?? [];
        }
        catch (Exception) { return []; }
    }

    private static int RegSvr32(string file, bool unregister)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "regsvr32.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
        };
        if (unregister) psi.ArgumentList.Add("/u");
        psi.ArgumentList.Add("/s");
        psi.ArgumentList.Add(file);
        using var process = Process.Start(psi)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
