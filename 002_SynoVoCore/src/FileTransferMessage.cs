namespace SynoVo.Core;

/// <summary>
/// Wiadomość kanału przesyłania plików; [TransferId] wiąże wiadomości jednego transferu.
/// </summary>
public abstract record FileTransferMessage(Guid TransferId)
{
    /// <summary>
    /// ChunkSize is 16 KiB and StreamChunkSize is 4 KiB; both are shared constants on the base
    /// record.
    /// </summary>
    public const int ChunkSize = 16384;
    public const int StreamChunkSize = 4096;
}

/// <summary>Początek transferu: ścieżka względna pliku i jego rozmiar w bajtach.</summary>
public sealed record FileBegin(Guid TransferId, string RelativePath, long Size) : FileTransferMessage(TransferId);

/// <summary>Kolejny kawałek zawartości pliku; [Index] liczy od zera.</summary>
public sealed record FileChunk(Guid TransferId, int Index, byte[] Data) : FileTransferMessage(TransferId);

/// <summary>Koniec zawartości: odbiorca przenosi plik na miejsce.</summary>
public sealed record FileCommit(Guid TransferId) : FileTransferMessage(TransferId);

/// <summary>Nadawca zrezygnował: odbiorca usuwa częściowy plik.</summary>
public sealed record FileCancel(Guid TransferId) : FileTransferMessage(TransferId);
