using SynoVo.Core;

namespace SynoVo.Net;

/// <summary>
/// Incoming files on disk: each transfer is written in order to a temporary file in the incoming
/// folder and moved into place on commit; a cancelled or aborted transfer leaves nothing behind.
/// </summary>
public sealed class FileReceiver(string directory)
{
    private readonly Dictionary<Guid, Incoming> _open = [];

    public void Begin(Guid id, string fullPath, long size)
    {
        Cancel(id);
        var temp = Path.Combine(directory, $".{id:N}.part");
        _open[id] = new Incoming(fullPath, size, temp, new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None));
    }

    public void Write(Guid id, byte[] data)
    {
        var file = Find(id);
        if (file.Stream.Length + data.Length > file.Size) throw new IOException("Plik większy niż zapowiedziany.");
        file.Stream.Write(data);
    }

    /// <returns>Where the file now lies and its size.</returns>
    public (string Path, long Size) Commit(Guid id)
    {
        var file = Find(id);
        _open.Remove(id);
        var written = file.Stream.Length;
        file.Stream.Dispose();
        if (written != file.Size)
        {
            File.Delete(file.Temp);
            throw new IOException("Plik niekompletny.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
        File.Move(file.Temp, file.FullPath, true);
        return (file.FullPath, written);
    }

    public void Cancel(Guid id)
    {
        if (!_open.Remove(id, out var file)) return;
        file.Stream.Dispose();
        File.Delete(file.Temp);
    }

    public void AbortAll()
    {
        foreach (var id in _open.Keys.ToList()) Cancel(id);
    }

    private Incoming Find(Guid id) =>
        _open.TryGetValue(id, out var file) ? file : throw new IOException("Nieznany transfer pliku.");

    private sealed record Incoming(string FullPath, long Size, string Temp, FileStream Stream);
}

public sealed partial class LiveSession
{
    /// <summary>One message of the file channel, in order. A file that fails is reported once to
    /// both sides, and what the sender still had in flight for it is ignored.</summary>
    private void ReceiveFile(byte[] payload, CancellationToken cancellationToken)
    {
        var message = FileMessages.Decode(payload);
        var id = message.TransferId;
        if (_failedFiles.Contains(id)) return;
        var name = message is FileBegin begin ? begin.RelativePath : _incomingNames.GetValueOrDefault(id, "");
        try
        {
            switch (message)
            {
                case FileBegin start:
                    if (!FilePathSafety.TryResolve(IncomingDirectory, start.RelativePath, out var fullPath))
                    {
                        Refuse(id, name, "Niedozwolona ścieżka pliku.", cancellationToken);
                        return;
                    }
                    _incomingNames[id] = name;
                    _files.Begin(id, fullPath, start.Size);
                    break;
                case FileChunk chunk:
                    _files.Write(id, chunk.Data);
                    break;
                case FileCommit:
                    var (path, size) = _files.Commit(id);
                    _incomingNames.Remove(id);
                    _items.Writer.TryWrite(new FileSavedItem(path, size));
                    Post(new { op = "file.saved", id, name, error = (string?)null }, cancellationToken);
                    break;
                case FileCancel:
                    _files.Cancel(id);
                    _incomingNames.Remove(id);
                    break;
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            _files.Cancel(id);
            _incomingNames.Remove(id);
            Refuse(id, name, failure.Message, cancellationToken);
        }
    }

    private void Refuse(Guid id, string name, string error, CancellationToken cancellationToken)
    {
        _failedFiles.Add(id);
        _items.Writer.TryWrite(new FileFailedItem(name, error));
        Post(new { op = "file.failed", id, name, error }, cancellationToken);
    }
}
