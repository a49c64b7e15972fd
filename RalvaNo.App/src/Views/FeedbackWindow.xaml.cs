/*
 * Collects a message, optional attachments, an optional render of the owner window and optional
 * zipped logs, and sends them to the license server in two phases. OnSend first posts the ticket
 * as JSON and reads the returned id, then uploads each attachment as a separate multipart request
 * to that ticket, keeping a running byte total against MaxTotal. Files picked in OnAttach are held
 * as paths in _files, which is bound to the list and edited by OnRemoveFile. Attachment failures
 * are listed but leave the ticket in place, while a failure before the ticket exists re-enables
 * the buttons for another try.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RalvaNo.Core.Licensing;

namespace RalvaNo.App.Views;

/// <summary>
/// Janela de feedback: abre um ticket no servidor de licenças — mensagem, anexos
/// (imagem ≤ 10 MB, vídeo ≤ 40 MB, total ≤ 60 MB), uma captura opcional da janela
/// principal e, se ligado, os logs recentes. Cada envio é um novo ticket.
/// </summary>
public partial class FeedbackWindow : Window
{
    // Limites verificados no cliente, antes do envio.
    private const long MaxImage = 10 * 1024 * 1024;
    /// <summary>
    /// Applies to files whose extension IsVideo recognises; every other file, including .zip or
    /// unknown types, gets MaxImage.
    /// </summary>
    private const long MaxVideo = 40 * 1024 * 1024;
    /// <summary>
    /// Checked in OnSend against bytes already uploaded, so the screenshot and logs count toward it
    /// as well as picked files.
    /// </summary>
    private const long MaxTotal = 60 * 1024 * 1024;

    /// <summary>
    /// Static, so one client is shared by every window instance; the long timeout leaves room for a
    /// single 40 MB upload.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = RalvaNo.App.Services.ServerConnection.CreateClient(TimeSpan.FromMinutes(5));

    /// <summary>
    /// Full paths, kept unique by OnAttach; the bound list's remove buttons pass the same path back
    /// through Tag.
    /// </summary>
    private readonly ObservableCollection<string> _files = [];

    public FeedbackWindow()
    {
        InitializeComponent();
        FilesList.ItemsSource = _files;
        Loaded += (_, _) => MessageText.Focus();
    }

    /// <summary>
    /// Classifies by extension only, case-insensitively: "clip.MP4" becomes ".mp4" and gets the
    /// video limit.
    /// </summary>
    private static bool IsVideo(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".mkv" or ".webm" or ".avi" or ".m4v";
    }

    /// <summary>
    /// Gives the Content-Type of each uploaded part; anything unlisted is sent as
    /// application/octet-stream.
    /// </summary>
    private static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".webm" => "video/webm",
        ".avi" => "video/x-msvideo",
        ".zip" => "application/zip",
        ".txt" or ".log" => "text/plain",
        _ => "application/octet-stream",
    };

    private void OnAttach(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Anexar imagem ou vídeo",
            Filter = "Imagens e vídeos|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v|Todos|*.*",
        };
        // ShowDialog returns bool?, so both false and null count as cancelled.
        if (dialog.ShowDialog(this) != true)
            return;

        foreach (var path in dialog.FileNames)
        {
            // Size is read at pick time; at send time only the total cap is checked again.
            var size = new FileInfo(path).Length;
            var limit = IsVideo(path) ? MaxVideo : MaxImage;
            if (size > limit)
            {
                // Oversized files are skipped and the rest still added; with several rejects only
                // the last message stays visible. Example: 10485760 / 1024 / 1024 shows "10 MB".
                Status.Text = $"{Path.GetFileName(path)}: acima do limite ({limit / 1024 / 1024} MB).";
                continue;
            }

            // Picking the same path twice keeps one entry.
            if (!_files.Contains(path))
                _files.Add(path);
        }
    }

    private void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        // Clicks from an element whose Tag is not a string are ignored.
        if ((sender as FrameworkElement)?.Tag is string path)
            _files.Remove(path);
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var message = MessageText.Text.Trim();
        // Trimmed length under 3 blocks sending, so whitespace alone never passes.
        if (message.Length < 3)
        {
            Status.Text = "Escreva a mensagem antes de enviar.";
            return;
        }

        var server = App.Settings.LicenseServerUrl.TrimEnd('/');
        if (!Uri.TryCreate($"{server}/api/v1/feedback", UriKind.Absolute, out var endpoint))
        {
            Status.Text = "Servidor não configurado (Config → Licença).";
            return;
        }

        // Disabled so a second send can't start mid-upload; only failure paths re-enable them,
        // since success closes the window.
        SendButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        Status.Text = "Enviando…";

        byte[]? screenshot = null;
        // Taken before any network call; a capture error only drops the screenshot.
        if (ScreenshotBox.IsChecked == true)
        {
            try { screenshot = CaptureOwner(); }
            catch { screenshot = null; } // captura é opcional; sem ela o ticket segue
        }

        try
        {
            // No license payload sends an empty key; no selected category or no Tag falls back to
            // "outro".
            var request = new FeedbackRequest
            {
                LicenseKey = App.License.Current.Payload?.LicenseKey ?? string.Empty,
                MachineName = new RalvaNo.Media.Licensing.WindowsMachineId().GetMachineName(),
                AppVersion = RalvaNo.App.Services.AppPaths.AppVersion,
                Category = (CategoryBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "outro",
                Message = message,
                Contact = string.IsNullOrWhiteSpace(ContactBox.Text) ? null : ContactBox.Text.Trim(),
            };

            using var response = await Http.PostAsJsonAsync(endpoint, request);
            if (!response.IsSuccessStatusCode)
            {
                // Nothing is uploaded when the ticket is refused.
                Status.Text = $"O servidor recusou ({(int)response.StatusCode}). Tente de novo mais tarde.";
                SendButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                return;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing or non-GUID "id" throws and lands in the outer catch.
            var id = doc.RootElement.GetProperty("id").GetGuid();

            // Anexos em seguida (captura + logs + arquivos escolhidos).
            var uploads = new List<(string Name, string Type, Func<Task<byte[]>> Load)>();
            // Loaders are deferred so logs and files are read only when their turn comes; order is
            // screenshot, logs, then picked files.
            if (screenshot is not null)
                uploads.Add(("ralvano-tela.png", "image/png", () => Task.FromResult(screenshot)));

            if (LogsBox.IsChecked == true)
                uploads.Add(("ralvano-logs.zip", "application/zip", () => Task.Run(ZipLogs)));

            foreach (var f in _files)
                uploads.Add((Path.GetFileName(f), ContentTypeOf(f), () => File.ReadAllBytesAsync(f)));

            var failed = new List<string>();
            var sent = 0L;
            // Uploads go one at a time, in the order built above.
            for (var i = 0; i < uploads.Count; i++)
            {
                var (name, type, load) = uploads[i];
                Status.Text = $"Enviando anexo {i + 1}/{uploads.Count}: {name}…";
                try
                {
                    var bytes = await load();
                    // Empty content is skipped silently, neither sent nor reported.
                    if (bytes.Length == 0)
                        continue;
                    // Example: with 55 MB sent, an 8 MB file gives 63 MB and is reported as over
                    // the limit, while a later 3 MB file still fits.
                    if (sent + bytes.Length > MaxTotal)
                    {
                        failed.Add($"{name} (limite de 60 MB)");
                        continue;
                    }

                    using var content = new MultipartFormDataContent();
                    var part = new ByteArrayContent(bytes);
                    part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type);
                    content.Add(part, "file", name);
                    using var att = await Http.PostAsync($"{server}/api/v1/feedback/{id}/attachments", content);
                    if (!att.IsSuccessStatusCode)
                        failed.Add(name);
                    else
                        sent += bytes.Length;
                }
                catch
                {
                    // A read or network error fails just this attachment; the loop goes on.
                    failed.Add(name);
                }
            }

            Status.Text = failed.Count == 0
                ? "Enviado. Obrigado!"
                : $"Feedback enviado, mas falhou o anexo: {string.Join(", ", failed)}";

            // Pausa curta para a confirmação ser lida antes de fechar.
            await Task.Delay(failed.Count == 0 ? 700 : 2500);
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Reached for errors while creating the ticket or reading its id.
            Status.Text = $"Não foi possível enviar (sem internet?): {ex.Message}";
            SendButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    /// <summary>Renderiza a janela dona (sem as janelas por cima dela).</summary>
    private byte[]? CaptureOwner()
    {
        // Needs Owner set by the caller; without it, or before layout gives it a size, no
        // screenshot is sent.
        var target = Owner;
        if (target is null || target.ActualWidth <= 0 || target.ActualHeight <= 0)
            return null;

        var dpi = VisualTreeHelper.GetDpi(target);
        // Converts device-independent units to pixels: 1000 wide at 150% scaling becomes 1500.
        var width = (int)(target.ActualWidth * dpi.DpiScaleX);
        var height = (int)(target.ActualHeight * dpi.DpiScaleY);

        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // Renders the visual tree itself, so windows above the owner are not in the image.
        bitmap.Render(target);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Compacta os logs mais recentes primeiro, limitando o tamanho total.</summary>
    private static byte[] ZipLogs()
    {
        // leaveOpen keeps the stream readable after the archive is disposed and writes its
        // directory.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            const long cap = 8L * 1024 * 1024; // ~8 MB de logs no máximo
            var written = 0L;
            // Newest first by last write time; a missing folder still yields a zip with the info
            // entry.
            foreach (var f in Directory.Exists(RalvaNo.App.Services.AppPaths.LogsDir)
                         ? new DirectoryInfo(RalvaNo.App.Services.AppPaths.LogsDir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToList()
                         : [])
            {
                // Once the cap is reached, older files are left out.
                if (written >= cap)
                    break;
                try
                {
                    // Lê só o fim do arquivo: o relevante é o mais recente.
                    using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Takes the smallest of file length, 1 MB and the cap's remainder. Example:
                    // 7.5 MB written and a 3 MB file give 0.5 MB, its last half megabyte.
                    var take = (int)Math.Min(src.Length, Math.Min(1024 * 1024, cap - written));
                    // Seeks to the tail so the newest lines are the ones kept.
                    src.Seek(src.Length - take, SeekOrigin.Begin);
                    using var entry = zip.CreateEntry(f.Name, CompressionLevel.Optimal).Open();
                    src.CopyTo(entry);
                    // Counts uncompressed bytes, so the cap bounds raw log data, not the zip size.
                    written += take;
                }
                catch
                {
                    // log em uso/bloqueado: pula
                }
            }

            // Resumo da máquina para o ticket.
            using var info = new StreamWriter(zip.CreateEntry("ralvano-info.txt").Open());
            // The writer is disposed at the end of this block, before the archive, so its text is
            // flushed into the entry.
            info.WriteLine($"Peldetec Studio {RalvaNo.App.Services.AppPaths.AppVersion}");
            info.WriteLine($"Máquina: {Environment.MachineName} · {Environment.OSVersion} · {Environment.ProcessorCount} CPUs · 64-bit: {Environment.Is64BitOperatingSystem}");
            info.WriteLine($"Data: {DateTimeOffset.Now:O}");
        }

        return ms.ToArray();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
