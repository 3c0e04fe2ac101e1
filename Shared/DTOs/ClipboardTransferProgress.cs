/*
 * Defines the direction and stage of a clipboard transfer, plus a progress snapshot carrying item
 * and byte counts, a percentage and a one-line summary.
 */
namespace HMWMC.Remote.Shared.DTOs;

public enum ClipboardTransferDirection
{
    Sending,
    Receiving
}

public enum ClipboardTransferStatus
{
    Starting,
    InProgress,
    Completed,
    Failed
}

/// <summary>A snapshot of a clipboard transfer that PeerFileTransferService reports through OnProgressChanged.</summary>
public sealed class ClipboardTransferProgress
{
    public string TransferId { get; set; } = string.Empty;
    public ClipboardTransferDirection Direction { get; set; }
    public ClipboardTransferStatus Status { get; set; }
    public int ItemsCount { get; set; }
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public double Percent { get; set; }
    /// <summary>
    /// SessionViewModelBase copies this text into its status line each time progress is reported.
    /// </summary>
    public string Summary { get; set; } = string.Empty;
}
