/*
 * Both ends of one file transfer over a FramedSocket. FileClient.Fetch sends a FileRequest with a
 * resume offset. FileServer.Serve, looping on the same connection, answers with FileStart, then
 * data frames each tagged with their file offset, then FileEnd or FileError. The worker writes
 * into a .pmixpart file, accepting frames only in strict offset order, then checks the final
 * length and, when a key was given, the FileKey content key. Only after that does it rename the
 * part file to the target. A .pmixpart left by a failed or cancelled fetch is where the next fetch
 * resumes.
 */
using System.IO;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Lado master da transferência (serve um FileRequest): procura o arquivo,
/// manda FileStart, manda os blocos DATA com deslocamento a partir do offset
/// pedido (a retomada) e termina com FileEnd. Erros (arquivo sumiu, leitura
/// falhou) viram FileError; a conexão de controle continua viva.
/// </summary>
public static class FileServer
{
    public static void Serve(
        FramedSocket fs,
        Func<string, string?> resolve,
        Func<double> rate,
        IMonotonicClock clock,
        ISyncLog log,
        Func<bool> running)
    {
        // One bucket serves the whole connection, so throttling debt carries over from one file to
        // the next.
        var bucket = new TokenBucket(clock);
        var buffer = new byte[SyncProtocol.ChunkSize];
        while (running())
        {
            SyncEnvelope msg;
            try
            {
                // The server waits up to ten minutes for the next request; a timeout or closed
                // connection from ReadMessage ends the serving loop instead of being answered.
                msg = fs.ReadMessage(600000);
            }
            catch (Exception)
            {
                break;
            }
            // Text messages of other types, and requests with no body, are skipped without any
            // reply.
            if (msg.Type != "FileRequest" || msg.BodyAs<FileRequestBody>() is not { } req)
            {
                continue;
            }
            var local = resolve(req.Path);
            if (local is null || !File.Exists(local))
            {
                fs.Send("FileError", new FileErrorBody { Reason = "NotFound" });
                continue;
            }
            try
            {
                using var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 64 * 1024, FileOptions.SequentialScan);
                var total = stream.Length;
                // A requested offset past the end is clamped to the size, so asking for offset
                // 5,000 of a 3,000-byte file yields FileStart at 3000, no data and FileEnd.
                var offset = Math.Clamp(req.Offset, 0, total);
                stream.Seek(offset, SeekOrigin.Begin);
                fs.Send("FileStart", new FileStartBody { Path = req.Path, Size = total, Offset = offset });
                while (offset < total && running())
                {
                    var want = (int)Math.Min(buffer.Length, total - offset);
                    var read = stream.Read(buffer, 0, want);
                    if (read <= 0)
                    {
                        // If the file ends early here, FileEnd still carries the original size,
                        // and the worker's length check then rejects the copy.
                        break;
                    }
                    // The rate is reread for every block, so a changed limit applies mid-file; the
                    // sleep is capped at one second, and tokens still owed stay negative in the
                    // bucket, lengthening later waits.
                    bucket.BytesPerSecond = rate();
                    var wait = bucket.Take(read);
                    if (wait > 0)
                    {
                        Thread.Sleep((int)Math.Min(1000, wait));
                    }
                    fs.SendRaw(FrameCodec.EncodeData(offset, buffer.AsSpan(0, read)));
                    offset += read;
                }
                fs.Send("FileEnd", new FileEndBody { Size = total });
                log.Write($"arquivo enviado: {PortablePath.FileName(local)} ({SyncText.Size(total - req.Offset)})");
            }
            catch (Exception e)
            {
                // An error after FileStart is sent as FileError so the worker stops waiting; if
                // even that send fails, serving stops.
                try
                {
                    fs.Send("FileError", new FileErrorBody { Reason = "ReadError: " + e.Message });
                }
                catch
                {
                    break;
                }
            }
        }
    }
}

/// <summary>
/// Lado worker da transferência: pede o arquivo a partir do que o .pmixpart já
/// tem (a retomada), grava os blocos em ordem no deslocamento informado pelo
/// quadro e, no final, confere o tamanho e a chave de conteúdo. Chave diferente
/// apaga o .pmixpart e vira erro.
/// </summary>
public static class FileClient
{
    public static string Fetch(
        FramedSocket fs,
        string remotePath,
        string? key,
        string target,
        TransferInfo info,
        Func<bool> keepGoing)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".pmixpart";
        long offset = 0;
        // Example: a 3,500,000-byte part resumes at 3,145,728, three whole megabytes, and the
        // bytes past that are fetched again.
        if (File.Exists(part))
        {
            // bloco de 1MB é a unidade de retomada
            offset = new FileInfo(part).Length / (1024 * 1024) * (1024 * 1024);
        }
        fs.Send("FileRequest", new FileRequestBody { Path = remotePath, Key = key, Offset = offset });
        // The master may clamp the offset, so the offset in FileStart, not the one requested,
        // decides where writing starts.
        var start = fs.ReadMessage(30000);
        if (start.Type == "FileError")
        {
            throw new IOException("O master não encontrou o arquivo (" + (start.BodyAs<FileErrorBody>()?.Reason ?? "?") + ").");
        }
        if (start.Type != "FileStart")
        {
            throw new InvalidDataException("Resposta inesperada: " + start.Type);
        }
        var body = start.BodyAs<FileStartBody>()!;
        info.Size = body.Size;
        info.Received = body.Offset;
        using (var stream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 64 * 1024))
        {
            // Truncating to the granted offset drops any bytes beyond it, so the part holds
            // exactly the prefix that the data frames continue.
            stream.SetLength(body.Offset);
            stream.Seek(body.Offset, SeekOrigin.Begin);
            long sinceFlush = 0;
            while (true)
            {
                // Cancellation is checked before each frame and leaves the .pmixpart in place for
                // a later resume.
                if (!keepGoing())
                {
                    throw new OperationCanceledException();
                }
                var (kind, payload) = fs.Read(60000);
                // Kind 2 is a data frame; each must start exactly at the current end of written
                // data, so a lost or repeated block fails the fetch rather than corrupting the
                // file.
                if (kind == 2)
                {
                    var (at, data) = FrameCodec.ParseData(payload);
                    if (at != stream.Position)
                    {
                        throw new InvalidDataException("Bloco fora de ordem.");
                    }
                    stream.Write(data.Span);
                    info.Received = stream.Position;
                    sinceFlush += data.Length;
                    if (sinceFlush >= 64 * 1024 * 1024)
                    {
                        stream.Flush();
                        sinceFlush = 0;
                    }
                    continue;
                }
                var msg = SyncEnvelope.Decode(payload.Span);
                if (msg.Type == "FileEnd")
                {
                    break;
                }
                if (msg.Type == "FileError")
                {
                    throw new IOException("Falha no master: " + (msg.BodyAs<FileErrorBody>()?.Reason ?? "?"));
                }
                // Outras mensagens de texto no meio da transferência são ignoradas.
            }
            // The data is flushed to disk before the length check and before FileKey reopens the
            // part by path.
            stream.Flush(true);
            if (stream.Length != body.Size)
            {
                throw new IOException($"Tamanho diferente ({stream.Length} de {body.Size} bytes).");
            }
        }
        var key2 = FileKey.Compute(part);
        // With no expected key the copy is accepted on length alone; a mismatch deletes the part,
        // so the retry starts from zero instead of resuming bad data.
        if (key is not null && key2 != key)
        {
            File.Delete(part);
            throw new IOException("A cópia não confere com o original (chave diferente); será copiada de novo.");
        }
        // File.Move without overwrite fails when the target exists, so an older copy is removed
        // first.
        if (File.Exists(target))
        {
            File.Delete(target);
        }
        File.Move(part, target);
        info.Done = true;
        // The computed key is returned even when none was expected, so the caller can record it.
        return key2;
    }
}
