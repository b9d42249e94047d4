/*
 * Encodes file-transfer messages as binary frames and parses them back. Each frame holds a 16-byte
 * transfer id, a one-byte tag (1 begin, 2 chunk, 3 commit, 4 cancel) and then that tag's fields.
 * Decode reads fields by position, so both methods must keep the same tags and field order.
 */
using SynoVo.Core;

namespace SynoVo.Net;

public static class FileMessages
{
    public static byte[] Encode(FileTransferMessage message)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(message.TransferId.ToByteArray());

        switch (message)
        {
            case FileBegin begin:
                writer.Write((byte)1);
                // BinaryWriter puts a length prefix before the string, and ReadString in ReadBegin
                // relies on that prefix.
                writer.Write(begin.RelativePath);
                writer.Write(begin.Size);
                break;
            case FileChunk chunk:
                writer.Write((byte)2);
                writer.Write(chunk.Index);
                // The byte count comes before the bytes so that Decode knows how many bytes to
                // read.
                writer.Write(chunk.Data.Length);
                writer.Write(chunk.Data);
                break;
            case FileCommit:
                writer.Write((byte)3);
                break;
            case FileCancel:
                writer.Write((byte)4);
                break;
        }

        return stream.ToArray();
    }

    public static FileTransferMessage Decode(byte[] data)
    {
        // A frame needs at least the 16 id bytes and the tag byte, and a commit or cancel frame is
        // exactly this size.
        if (data.Length < 17)
            throw new FormatException("Za krótki komunikat pliku.");

        using var reader = new BinaryReader(new MemoryStream(data));
        try
        {
            var transferId = new Guid(reader.ReadBytes(16));
            return reader.ReadByte() switch
            {
                1 => ReadBegin(),
                2 => ReadChunk(),
                3 => new FileCommit(transferId),
                4 => new FileCancel(transferId),
                _ => throw new FormatException("Nieznany komunikat pliku.")
            };

            FileBegin ReadBegin()
            {
                var path = reader.ReadString();
                var size = reader.ReadInt64();
                if (size < 0)
                    throw new FormatException("Ujemny rozmiar pliku.");
                return new FileBegin(transferId, path, size);
            }

            FileChunk ReadChunk()
            {
                var index = reader.ReadInt32();
                var count = reader.ReadInt32();
                // A chunk frame has a 25-byte header, so the payload can be at most data.Length -
                // 25 bytes; in a 100-byte frame count can be at most 75, and a larger count is
                // rejected before ReadBytes runs.
                if (count < 0 || count > data.Length - (16 + 1 + 4 + 4))
                    throw new FormatException("Zła długość fragmentu pliku.");
                return new FileChunk(transferId, index, reader.ReadBytes(count));
            }
        }
        catch (EndOfStreamException cause)
        {
            // Truncated input reaches callers as a FormatException, the same exception type as any
            // other bad frame.
            throw new FormatException("Ucięty komunikat pliku.", cause);
        }
    }
}
