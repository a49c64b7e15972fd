/*
 * Starts the desktop app and owns the life of the process. The installer switches for the virtual
 * camera driver exit at once, with the driver's result as the exit code. Otherwise startup runs in
 * a fixed order: settings, the FFmpeg-based media engine, GPU setup, the licence check, then the
 * main window, the LED output window and the auxiliary output windows, and finally recovery or
 * opening a project. Failures in the engine or UI stages close the splash, show a message and exit
 * with their own code. Closing the main window tears down the outputs and the view model before
 * the process ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.App.Views;
using RalvaNo.Core.Licensing;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Engine;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Licensing;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App;

public partial class App : Application
{
    /// <summary>
    /// OnStartup replaces this with the loaded settings; the initial instance means code that reads
    /// it earlier never gets null.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Licença do produto. Null só enquanto a janela de ativação é mostrada na partida.</summary>
    public static LicenseManager? License { get; private set; }

    /// <summary>
    /// Both windows are assigned only once the UI has been built, so they stay null when startup
    /// ends earlier; OnUnhandledException tests MainWin for exactly that case.
    /// </summary>
    public MainWindow MainWin { get; private set; } = null!;
    public OutputWindow Output { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Instalação do driver da cam virtual — chamado pelo instalador (elevado), antes de
        // abrir qualquer janela. Sai com o código do resultado.
        if (e.Args.Contains("--install-vcam"))
        {
            // The int returned by Install becomes the process exit code, which lets the installer
            // read the result; no settings, logs or windows are touched on this path.
            Shutdown(VirtualCameraDriver.Install(VirtualCameraDriver.BundledDir));
            return;
        }
        if (e.Args.Contains("--uninstall-vcam"))
        {
            Shutdown(VirtualCameraDriver.Uninstall());
            return;
        }

        // SustainedLowLatency segura as coletas Gen2 bloqueantes enquanto o app precisa de
        // resposta; se o modo não puder ser aplicado, o app segue sem ele.
        try { GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency; } catch { }
        // The dispatcher handler logs and throttles dialogs for UI-thread exceptions, while the
        // domain handler only logs exceptions that never reach the dispatcher.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        AppPaths.EnsureCreated();
        Settings = SettingsService.Load();
        Shortcuts.Load(Settings.Shortcuts);

        // splash stays null if the window fails to show, and every later use goes through splash?.
        // or CloseSplash, so startup continues without a splash screen.
        var splash = default(SplashWindow);
        void CloseSplash()
        {
            // Setting splash back to null makes CloseSplash idempotent, since several failure
            // paths and the normal path all call it.
            if (splash == null) return;
            try { splash.Close(); } catch { }
            splash = null;
        }
        try { splash = new SplashWindow(); splash.Show(); splash.Report("Carregando o motor de vídeo…"); }
        catch { splash = null; }

        // This is checked before the engine starts, so a missing folder gives a specific message
        // and exit code 2 instead of a load exception.
        if (!MediaEngine.FFmpegFolderLooksValid(AppPaths.FFmpegDir))
        {
            CloseSplash();
            MessageBox.Show("As bibliotecas do FFmpeg não foram encontradas.\n\n" +
                            "Pasta esperada: " + AppPaths.FFmpegDir +
                            "\n\nExecute tools\\get-ffmpeg.ps1 (ou copie os DLLs avcodec/avformat/avutil/swscale/swresample/avdevice para essa pasta).",
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }
        // A throw from the engine start, the capture log setup or the power service ends startup
        // with exit code 3.
        try
        {
            MediaEngine.Start(AppPaths.FFmpegDir, AppPaths.LogsDir, Settings.VerboseLogging);
            ScreenCaptureSource.LogFile = Path.Combine(AppPaths.LogsDir, "screen-capture.log");
            PowerService.Start();
        }
        catch (Exception ex)
        {
            CloseSplash();
            MessageBox.Show("Falha ao iniciar o motor de vídeo:\n" + ex.Message, "Peldetec Studio",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(3);
            return;
        }

        // Log e configuração do dispositivo de GPU antes da janela principal.
        splash?.Report("Preparando a placa de vídeo…");
        // Each GPU message is appended to gpu.log with a millisecond timestamp; write errors are
        // swallowed so that a failed write does not propagate into the GPU code.
        GpuDevice.Log = m =>
        {
            try { File.AppendAllText(Path.Combine(AppPaths.LogsDir, "gpu.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {m}{Environment.NewLine}"); } catch { }
        };
        GpuDevice.Configure(Settings.UseGpu);

        // Licença antes de abrir a janela principal.
        splash?.Report("Verificando a licença…");
        License = BuildLicenseManager();
        // The splash is closed first so it cannot cover the modal activation window; startup
        // continues only when the dialog returns true and the licence now allows use, otherwise
        // the process exits.
        if (!License.Evaluate().AllowsUse)
        {
            CloseSplash();
            var activation = new ActivationWindow(License);
            if (activation.ShowDialog() != true || !License.Current.AllowsUse)
            {
                Shutdown();
                return;
            }
        }

        splash?.Report("Preparando a interface…");
        MainViewModel vm;
        try
        {
            // Every step inside this try counts as UI construction, so a throw here is written to
            // the crash log and ends the process with exit code 4.
            vm = new MainViewModel(Dispatcher, Settings, License);
            MainWin = new MainWindow(vm);
            MainWindow = MainWin;
            Output = new OutputWindow(vm);
            // Auxiliary output windows are created lazily, one per aux view model, and are kept
            // here so that hiding an output and closing the app can both find them.
            var auxWindows = new Dictionary<AuxOutputViewModel, AuxOutputWindow>();
            // The inner try keeps vm.Shutdown running even when closing a window throws, and the
            // finally calls Shutdown even when vm.Shutdown throws.
            MainWin.Closed += (_, _) =>
            {
                // Ordem e tolerância a falha importam: o que não pode acontecer é o processo
                // ficar vivo depois do usuário fechar o app.
                try
                {
                    try
                    {
                        Output.AllowClose = true;
                        Output.Close();
                        // ToList copies the keys because CloseAuxWindow removes entries from the
                        // dictionary being enumerated.
                        foreach (var aux in auxWindows.Keys.ToList()) CloseAuxWindow(aux);
                    }
                    catch (Exception ex) { LogCrash(ex, "fechando as janelas das saídas"); }
                    vm.Shutdown();
                }
                catch (Exception ex)
                {
                    LogCrash(ex, "fechando o app");
                }
                finally { Shutdown(); }
            };
            void CloseAuxWindow(AuxOutputViewModel aux)
            {
                // Remove with its out value makes this a no-op for an aux output whose window is
                // already closed or was never opened.
                if (!auxWindows.Remove(aux, out var window)) return;
                window.AllowClose = true;
                window.Close();
            }
            var led = Output;
            vm.OutputActivationChanged += _ =>
            {
                // Visibility follows vm.LedWindowShown; the event argument is ignored.
                if (vm.LedWindowShown) led.ShowOutput(); else led.Deactivate();
            };
            vm.AuxOutputActivationChanged += (aux, _) =>
            {
                if (!aux.WindowShown)
                {
                    CloseAuxWindow(aux);
                    return;
                }
                // Example: the first activation of an aux output creates and stores its window,
                // and deactivating closes and removes it, so the next activation builds a fresh
                // window.
                if (!auxWindows.TryGetValue(aux, out var window))
                    auxWindows[aux] = window = new AuxOutputWindow(vm, aux);
                window.ShowOutput();
            };
            MainWin.Show();
            // The splash closes only after the main window is shown, and Activate then brings the
            // main window to the front.
            CloseSplash();
            MainWin.Activate();

            // Aquece o encoder antes da primeira sessão.
            var ffmpegPath = FfmpegLocator.Find(AppPaths.FFmpegDir);
            // Warm-up is skipped when no ffmpeg executable is located.
            if (ffmpegPath is not null)
                FfmpegSession.WarmUp(ffmpegPath, vm.Project.Settings.Encoding.Encoder);

            if (vm.AutoOpenOutput) vm.IsOutputActive = true;
        }
        catch (Exception ex)
        {
            CloseSplash();
            LogCrash(ex);
            MessageBox.Show("Falha ao iniciar o Peldetec Studio:\n" + ex.Message +
                            "\n\nDetalhes em " + Path.Combine(AppPaths.LogsDir, "ralvano-crash.log"),
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(4);
            return;
        }

        // When rejoining as slave, the recovery prompt and the open/create dialog are both
        // skipped; only a .ralvano argument is still opened.
        bool recovering = vm.Sync.WillRejoinAsSlave;
        // A pending recovery file is offered only when not rejoining as slave. Yes recovers it and
        // skips both the argument file and the startup dialog; No deletes the recovery file.
        if (!recovering && MainViewModel.PendingRecovery is { } rescue)
        {
            // The recovery question shows the file's last write time as day/month and hour:minute.
            var written = File.GetLastWriteTime(rescue);
            var answer = MessageBox.Show(MainWin,
                Core.Projects.ProjectHistoryText.RecoverQuestion($"{written:dd/MM} às {written:HH:mm}"),
                "Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes) { vm.RecoverProject(); return; }
            MainViewModel.DeleteRecovery();
        }

        // Abre o .ralvano passado por argumento direto.
        var arg = e.Args.FirstOrDefault(a => a.EndsWith(".ralvano", StringComparison.OrdinalIgnoreCase));
        if (arg != null && File.Exists(arg)) { vm.OpenProjectFile(arg); return; }

        if (recovering) return;
        // Pergunta abrir/criar no início
        var dlg = new StartupDialog(Settings.LastProjectPath, Settings.RecentProjects) { Owner = MainWin };
        // Returning here ends startup without opening or creating a project.
        if (dlg.ShowDialog() != true) return; // Sair
        // A selected existing path takes priority over a new-project mode.
        if (dlg.SelectedPath != null) vm.OpenProjectFile(dlg.SelectedPath);
        else if (dlg.NewMode != null) vm.NewProjectIn(dlg.NewMode);
    }

    // Um erro não tratado pode se repetir muitas vezes por segundo: repetições do mesmo erro
    // são agrupadas no log e o diálogo não reabre a cada disparo.
    private static bool _showingError;
    /// <summary>
    /// _lastError holds the last message seen. The two UTC timestamps separately gate logging (5 s)
    /// and showing the dialog (30 s), and _errorRepeats counts the log entries suppressed since the
    /// last logged one.
    /// </summary>
    private static string? _lastError;
    private static DateTime _lastErrorShown;
    private static DateTime _lastErrorLogged;
    private static int _errorRepeats;

    /// <summary>
    /// A server client is built only when the URL setting parses as an absolute URI, and it uses a
    /// 15 s timeout; otherwise null is passed as the client.
    /// </summary>
    private static LicenseManager BuildLicenseManager()
    {
        LicenseClient? client = null;
        if (Uri.TryCreate(Settings.LicenseServerUrl, UriKind.Absolute, out var serverUrl))
            client = new LicenseClient(ServerConnection.CreateClient(TimeSpan.FromSeconds(15)), serverUrl);
        var publicKey = Core.Licensing.LicenseTokenCodec.LoadPublicKey(LicensePublicKey.Pem);
        return new LicenseManager(new LicenseStore(AppPaths.LicensePath), client, new WindowsMachineId(),
            publicKey, AppPaths.AppVersion);
    }

    /// <summary>
    /// Appends an ISO-8601 timestamp, an optional context prefix and the full exception text. Any
    /// I/O failure is swallowed, so logging from inside a handler cannot throw again.
    /// </summary>
    internal static void LogCrash(Exception ex, string? context = null)
    {
        try
        {
            var file = Path.Combine(AppPaths.LogsDir, "ralvano-crash.log");
            File.AppendAllText(file, $"{DateTime.Now:O} {(context == null ? "" : context + ": ")}{ex}\n\n");
        }
        catch { }
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // A thrown object that is not an Exception is written through its string form, since
        // LogCrash accepts only Exception.
        if (e.ExceptionObject is Exception ex) LogCrash(ex);
        else try { File.AppendAllText(Path.Combine(AppPaths.LogsDir, "ralvano-crash.log"), $"{DateTime.Now:O} {e.ExceptionObject}\n\n"); } catch { }
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after a dispatcher exception.
        e.Handled = true;
        var message = e.Exception.Message;
        var now = DateTime.UtcNow;

        bool sameAsLast = message == _lastError;
        // Example: the same message at 0 s, 2 s and 4 s is logged once and counted as 2 repeats. A
        // different message, or the same one at 6 s, first logs "repetiu 2 vez(es)" and then the
        // new exception, because _lastErrorLogged is not updated on repeats.
        if (sameAsLast && now - _lastErrorLogged < TimeSpan.FromSeconds(5))
        {
            // Repetição do mesmo erro: conta em vez de lotar o log.
            _errorRepeats++;
        }
        else
        {
            if (_errorRepeats > 0)
                LogCrash(new InvalidOperationException($"o erro anterior repetiu {_errorRepeats} vez(es)"));
            _errorRepeats = 0;
            LogCrash(e.Exception);
            _lastErrorLogged = now;
        }

        // A dialog opens unless one is already showing (MessageBox pumps messages, so this handler
        // can re-enter) or the same message was shown less than 30 s ago. The timestamp is taken
        // after the dialog closes, so the 30 s start when the user dismisses it.
        if (!_showingError && !(sameAsLast && now - _lastErrorShown < TimeSpan.FromSeconds(30)))
        {
            _showingError = true;
            _lastError = message;
            try
            {
                MessageBox.Show("Erro inesperado:\n" + message, "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _showingError = false;
                _lastErrorShown = DateTime.UtcNow;
            }
        }
        _lastError = message;
        // With no main window, meaning the exception came before the UI was built, the app exits
        // with code 5 instead of running without a window.
        if (MainWin is null) Shutdown(5);
    }
}
