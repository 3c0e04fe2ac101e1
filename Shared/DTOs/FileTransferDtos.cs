/*
 * Payload records for the file transfer protocol that SessionViewModelBase passes to
 * PeerFileTransferService. A session start announces the entries, directories and totals. Per-item
 * start, chunk, ack and complete records are tied together by TransferId and ItemId, and a session
 * completion closes the transfer. The last two records are a clipboard offer and a plain text
 * sync, each carrying a Signature.
 */
namespace HMWMC.Remote.Shared.DTOs;

public sealed class FileTransferSessionStartDto
{
    public string TransferId { get; set; } = string.Empty;
    public string[] TopLevelEntries { get; set; } = Array.Empty<string>();
    public string[] Directories { get; set; } = Array.Empty<string>();
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
}

public sealed class FileTransferItemStartDto
{
    public string TransferId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long Length { get; set; }
    public int TotalChunks { get; set; }
    /// <summary>
    /// DateTime ticks of the file's last write time in UTC, in 100-nanosecond units since
    /// 0001-01-01.
    /// </summary>
    public long LastWriteUtcTicks { get; set; }
}

public sealed class FileTransferItemChunkDto
{
    public string TransferId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    /// <summary>
    /// Base64 text, because the chunk travels inside a JSON text message over the signaling
    /// WebSocket, which makes the data about a third larger than the raw bytes.
    /// </summary>
    public string DataBase64 { get; set; } = string.Empty;
}

public sealed class FileTransferItemAckDto
{
    public string TransferId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public int AckChunkIndex { get; set; }
}

public sealed class FileTransferItemCompleteDto
{
    public string TransferId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
}

/// <summary>Payload of file_transfer_session_complete and file_transfer_paste_ready.</summary>
public sealed class FileTransferSessionCompleteDto
{
    public string TransferId { get; set; } = string.Empty;
}

public sealed class FileTransferClipboardOfferDto
{
    public string OfferId { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string[] TopLevelFileEntries { get; set; } = Array.Empty<string>();
    public string[] TopLevelDirectoryEntries { get; set; } = Array.Empty<string>();
    public long TotalBytes { get; set; }
}

public sealed class ClipboardTextSyncDto
{
    public string Text { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
