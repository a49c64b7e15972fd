using System.IO;
using System.Text;
using RalvaNo.App.Services;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Sync;

/// <summary>
/// O log da sincronia em logs\sync-AAAAMMDD.log, uma linha por chamada com a hora na frente. Vem de
/// várias threads; uma falha de disco nunca sobe para quem loga.
/// </summary>
public sealed class SyncFileLog : ISyncLog, IDisposable
{
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private DateTime _day;
    private bool _disposed;

    /// <summary>O arquivo do dia: o que Write abre e o que OpenLog procura.</summary>
    internal static string PathOn(DateTime day) => Path.Combine(AppPaths.LogsDir, $"sync-{day:yyyyMMdd}.log");

    public void Write(string line)
    {
        lock (_gate)
        {
            if (_disposed) return;
            var now = DateTime.Now;
            try
            {
                // A new file each day, the same name OpenLog looks for.
                if (_writer is null || now.Date != _day)
                {
                    _writer?.Dispose();
                    _writer = null;
                    Directory.CreateDirectory(AppPaths.LogsDir);
                    var path = PathOn(now);
                    // Shared so the file can be opened while the app keeps writing.
                    var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    _day = now.Date;
                }
                _writer.WriteLine($"{now:HH:mm:ss.fff} {line}");
            }
            catch
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
