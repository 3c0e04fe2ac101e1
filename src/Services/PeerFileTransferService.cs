/*
 * Keeps the local clipboard in step with a connected peer, in both directions. A 350 ms poll looks
 * for a new file-drop list or new text. Text goes out in one message. Files are first advertised
 * and then streamed: either as base64 chunks inside signaling messages, paced by per-item ACKs,
 * or, when a script executor and loopback HTTP server are available, as raw chunks that the script
 * fetches by GET. Incoming messages enter through HandleIncomingBridgeMessage and are rebuilt
 * under a per-transfer temp folder. On session completion the files are put on the clipboard with
 * a one-shot token, which a cleanup timer watches so it can clear the clipboard after one paste.
 * Shared signatures, sequence numbers and a suppression deadline stop applied remote content from
 * being sent back.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.Services
{
    /// <summary>
    /// Clipboard timers, clipboard reads and clipboard writes run on the dispatcher thread.
    /// Signaling handlers and native-server callbacks can arrive on other threads, so incoming
    /// sessions are guarded by _incomingLock and outgoing ACK state by _ackLock.
    /// </summary>
    public sealed class PeerFileTransferService : IDisposable
    {
        /// <summary>
        /// Each signaling chunk and each native GET response carries at most 256 KiB. A 600 KiB
        /// file (614400 bytes) therefore becomes ceil(614400 / 262144) = 3 chunks, and both the
        /// sender and the receiver compute this same count.
        /// </summary>
        private const int ChunkSize = 256 * 1024;
        /// <summary>
        /// The receiver ACKs after every 32nd contiguous chunk and after the last chunk of an item.
        /// With 256 KiB chunks that is one ACK per 8 MiB.
        /// </summary>
        private const int AckIntervalChunks = 32;
        /// <summary>
        /// The sender pauses once the chunk it just sent is more than 128 indices past the highest
        /// ACKed index. That allows about 32 MiB to be outstanding per item.
        /// </summary>
        private const int MaxInFlightChunks = 128;
        /// <summary>
        /// Clipboard text longer than this many UTF-16 characters is never synced.
        /// </summary>
        private const int MaxClipboardTextChars = 256 * 1024;

        /// <summary>
        /// Every outgoing protocol message passes through this delegate. _connectedAccessor is
        /// checked before sending and before handling anything received.
        /// </summary>
        private readonly Action<SignalingMessage> _sendToPeer;
        private readonly Func<bool> _connectedAccessor;
        private readonly Action<string>? _statusSink;
        /// <summary>
        /// When this is non-null, Start creates the loopback server and outgoing files take the
        /// native path instead of signaling chunks.
        /// </summary>
        private readonly Action<string>? _executeJs;
        /// <summary>
        /// Clipboard access, status callbacks and progress events are marshalled onto this
        /// dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _oneShotCleanupTimer;
        /// <summary>
        /// Allows only one outgoing file transfer at a time. SendClipboardSelectionAsync takes it
        /// with a zero timeout, so an overlapping attempt returns false instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _sendSemaphore = new(1, 1);
        private readonly object _ackLock = new();
        private readonly object _incomingLock = new();
        /// <summary>
        /// Receiving sessions keyed by transfer id, compared ordinally. Native chunk writes look
        /// sessions up here from thread-pool threads, hence _incomingLock.
        /// </summary>
        private readonly Dictionary<string, IncomingSession> _incoming = new(StringComparer.Ordinal);
        /// <summary>
        /// The transfer id whose file_transfer_paste_ready reply _manualPasteWaiter is waiting for.
        /// It is empty whenever no send is waiting.
        /// </summary>
        private string _manualPasteTransferId = string.Empty;
        /// <summary>
        /// Non-null only while a chunked signaling send is running. While it exists, the clipboard
        /// poll does nothing.
        /// </summary>
        private OutgoingAckState? _outgoingAckState;
        private TaskCompletionSource<bool>? _manualPasteWaiter;
        /// <summary>
        /// Last clipboard sequence number already handled. If the poll sees the same number, the
        /// clipboard has not changed.
        /// </summary>
        private uint _lastClipboardSequence;
        private string[] _lastOfferedPaths = Array.Empty<string>();
        private string _lastOfferedSignature = string.Empty;
        private string _lastOfferedTransferId = string.Empty;
        /// <summary>
        /// Signature of the last file selection sent or applied. It is used to skip an identical
        /// re-copy.
        /// </summary>
        private string _lastClipboardSignature = string.Empty;
        /// <summary>
        /// SHA-256 hex of the last text sent or applied. It is used to skip repeats.
        /// </summary>
        private string _lastClipboardTextSignature = string.Empty;
        /// <summary>
        /// Until this time the poll sends nothing. It is set 2 s ahead after applying remote text
        /// and 6 s ahead after applying remote files.
        /// </summary>
        private DateTimeOffset _suppressOutgoingUntil = DateTimeOffset.MinValue;
        /// <summary>
        /// Token written into the clipboard with received files. The cleanup timer compares the
        /// clipboard's copy against it.
        /// </summary>
        private string _pendingOneShotToken = string.Empty;
        /// <summary>
        /// Clipboard sequence number just after the token was written. Only a later number can mean
        /// a paste happened.
        /// </summary>
        private uint _pendingOneShotClipboardSequence;
        private NativeTransferServer? _nativeServer;
        private string _nativeSendTransferId = string.Empty;
        /// <summary>
        /// Completed by HandleNativeSendComplete, or with false by Start/Stop. The native send path
        /// awaits it.
        /// </summary>
        private TaskCompletionSource<bool>? _nativeSendCompleter;

        /// <summary>
        /// Win32 counter that changes each time the clipboard contents change. It is used as a
        /// cheap check before reading the clipboard.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// Raised on the dispatcher thread, through ReportProgress.
        /// </summary>
        public event Action<ClipboardTransferProgress>? OnProgressChanged;

        public PeerFileTransferService(
            Action<SignalingMessage> sendToPeer,
            Func<bool> connectedAccessor,
            Action<string>? statusSink = null,
            Action<string>? executeJs = null)
        {
            _sendToPeer = sendToPeer;
            _connectedAccessor = connectedAccessor;
            _statusSink = statusSink;
            _executeJs = executeJs;
            // Uses the application's dispatcher when one exists; otherwise it falls back to the
            // dispatcher of the thread running this constructor.
            _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            // Background priority lets the poll yield to input and rendering. The timer does not
            // run until Start.
            _pollTimer = new DispatcherTimer(
                DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            _pollTimer.Tick += OnPollClipboard;
            // Started only after a received session has been placed on the clipboard, and stopped
            // again by its own tick once the token is gone or consumed.
            _oneShotCleanupTimer = new DispatcherTimer(
                DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            _oneShotCleanupTimer.Tick += OnOneShotCleanupTick;
        }

        public void Start()
        {
            // Takes the current sequence number as the baseline, so whatever is already on the
            // clipboard is not sent as a fresh copy at startup.
            _lastClipboardSequence = GetClipboardSequenceNumber();
            _lastClipboardSignature = string.Empty;
            _lastClipboardTextSignature = string.Empty;
            // Releases any send still awaiting native completion, with a failure result.
            _nativeSendCompleter?.TrySetResult(false);
            _nativeSendTransferId = string.Empty;
            _pollTimer.Start();

            if (_executeJs is not null)
            {
                try
                {
                    // Disposing an earlier server first means a repeated Start leaves only one
                    // listener running.
                    _nativeServer?.Dispose();
                    _nativeServer = new NativeTransferServer(this);
                    // Hands the listener's port and token to the script side. The token is Guid
                    // "N" hex, so it needs no escaping inside the single quotes.
                    _executeJs($"setupNativeFileReceiver({_nativeServer.Port},'{_nativeServer.Token}')");
                }
                catch (Exception ex)
                {
                    // After a failure _nativeServer stays null, so outgoing files fall back to
                    // chunked signaling messages.
                    ReportStatus("Native transfer server failed to start: " + ex.Message);
                    _nativeServer?.Dispose();
                    _nativeServer = null;
                }
            }
        }

        public void Stop()
        {
            _pollTimer.Stop();
            _oneShotCleanupTimer.Stop();
            _pendingOneShotToken = string.Empty;

            // Wakes a native send waiting in SendClipboardSelectionAsync with false, so it unwinds
            // instead of waiting out its 45-minute limit.
            _nativeSendCompleter?.TrySetResult(false);
            _nativeSendCompleter = null;
            _nativeSendTransferId = string.Empty;
            _nativeServer?.Dispose();
            _nativeServer = null;

            // Closes every half-written incoming file. Files already on disk are left in place,
            // and the session table is emptied.
            lock (_incomingLock)
            {
                foreach (var session in _incoming.Values)
                {
                    foreach (var file in session.Files.Values)
                    {
                        try
                        {
                            // Failures are swallowed so that one bad stream does not stop the
                            // others from being closed.
                            file.Stream?.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                _incoming.Clear();
            }
        }

        public void HandleNativeSendComplete(string transferId, bool success = true)
        {
            // Reports about any other transfer id, such as a late report from a finished send, are
            // ignored.
            if (string.Equals(transferId, _nativeSendTransferId, StringComparison.Ordinal))
            {
                _nativeSendCompleter?.TrySetResult(success);
            }
        }

        // Called from NativeTransferServer on ThreadPool thread.
        // Locks to find the file stream safely, then returns a job for async writing without holding the lock.
        internal NativeChunkWriteJob? PrepareNativeChunkWrite(string tid, string iid, int ci, long fileOffset, byte[] data)
        {
            // The increments and the progress snapshot happen inside the lock, so concurrent POSTs
            // for the same session see consistent counters.
            lock (_incomingLock)
            {
                // A null result makes ReceiveChunkAsync answer 404 without writing.
                if (!_incoming.TryGetValue(tid, out var session)) return null;
                if (!session.Files.TryGetValue(iid, out var file) || file.Stream is null) return null;

                // The counters advance before the write is done. ReceiveChunkAsync subtracts
                // BytesReceived again if the write then fails.
                file.ChunksReceived++;
                session.BytesReceived += data.LongLength;

                ClipboardTransferProgress? progress = null;
                var now = DateTimeOffset.UtcNow;
                // Progress is throttled to one report per 250 ms per session, plus one when an
                // item's chunk count reaches its total. For example, a 40-chunk item always
                // reports on its 40th chunk.
                if ((now - session.LastProgressAt) >= TimeSpan.FromMilliseconds(250) ||
                    file.ChunksReceived == file.TotalChunks)
                {
                    // For example, with 2.5 MiB of 10 MiB received this gives 25; the result is
                    // capped at 100, and is 0 when the total is unknown.
                    var pct = session.TotalBytes <= 0 ? 0d : Math.Min(100d, (session.BytesReceived * 100d) / session.TotalBytes);
                    progress = new ClipboardTransferProgress
                    {
                        TransferId = tid,
                        Direction = ClipboardTransferDirection.Receiving,
                        Status = ClipboardTransferStatus.InProgress,
                        ItemsCount = session.TopLevelEntries.Length,
                        BytesTransferred = session.BytesReceived,
                        TotalBytes = session.TotalBytes,
                        Percent = pct,
                        Summary = $"Clipboard sync: receiving {session.TopLevelEntries.Length} item(s)..."
                    };
                    session.LastProgressAt = now;
                }

                // Only the file handle and the caller-supplied offset are handed out. Each native
                // chunk lands at its own position, so arrival order does not matter, unlike the
                // strictly ordered signaling path.
                return new NativeChunkWriteJob
                {
                    Handle = file.Stream.SafeFileHandle,
                    FileOffset = fileOffset,
                    Tid = tid,
                    ProgressSnapshot = progress
                };
            }
        }

        // Called from ThreadPool thread after RandomAccess.WriteAsync completes. No lock held.
        internal void ReportNativeChunkProgress(string tid, ClipboardTransferProgress? snapshot)
        {
            if (snapshot is not null)
                ReportProgress(snapshot);
        }

        internal void OnNativeChunkServed(string transferId, long bytesServed, long totalBytes, int itemsCount)
        {
            // Runs on a server thread-pool thread, so the work is posted to the dispatcher, where
            // _nativeSendTransferId is read.
            _dispatcher.BeginInvoke(() =>
            {
                // Once the send's finally block has cleared the id, late reports from the server
                // are dropped here.
                if (!string.Equals(_nativeSendTransferId, transferId, StringComparison.Ordinal))
                    return;

                // Re-served chunks are counted again by the server, so cumulative bytes can pass
                // the total; the percentage is capped at 100.
                var percent = totalBytes <= 0 ? 0d : Math.Min(100d, (bytesServed * 100d) / totalBytes);
                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = transferId,
                    Direction = ClipboardTransferDirection.Sending,
                    Status = ClipboardTransferStatus.InProgress,
                    ItemsCount = itemsCount,
                    BytesTransferred = bytesServed,
                    TotalBytes = totalBytes,
                    Percent = percent,
                    Summary = $"Clipboard sync: sending {itemsCount} item(s)..."
                });
            }, DispatcherPriority.Background);
        }

        public void HandleIncomingBridgeMessage(string json)
        {
            try
            {
                // Everything received while disconnected is dropped, including chunks for sessions
                // already in progress.
                if (!_connectedAccessor())
                {
                    return;
                }

                var message = SignalingMessage.FromJson(json);
                if (message is null)
                {
                    // Only the length is logged, never the raw JSON.
                    App.Log($"[Clipboard] Bridge RX invalid json len={json?.Length ?? 0}");
                    return;
                }

                App.Log($"[Clipboard] Bridge RX type={message.Type} len={json.Length}");

                // Unknown message types fall through the switch and are ignored.
                switch (message.Type)
                {
                    case "file_transfer_start":
                        HandleSessionStart(message);
                        break;
                    case "file_transfer_item_start":
                        HandleItemStart(message);
                        break;
                    case "file_transfer_item_chunk":
                        HandleItemChunk(message);
                        break;
                    case "file_transfer_item_ack":
                        HandleItemAck(message);
                        break;
                    case "file_transfer_item_complete":
                        HandleItemComplete(message);
                        break;
                    case "file_transfer_session_complete":
                        // Started without awaiting. Exceptions after its first await are not
                        // caught by the surrounding try.
                        _ = HandleSessionCompleteAsync(message);
                        break;
                    case "file_transfer_paste_ready":
                        HandlePasteReady(message);
                        break;
                    case "file_transfer_clipboard_offer":
                        HandleClipboardOffer(message);
                        break;
                    case "clipboard_text_sync":
                        HandleClipboardTextSync(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                App.Log("[Clipboard] Bridge RX error: " + ex.Message);
                ReportStatus("Clipboard sync message error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs every 350 ms on the dispatcher. Each guard returns early, so a new copy is acted on
        /// only when connected, outside suppression, not marked by this service, and with no send
        /// running.
        /// </summary>
        private void OnPollClipboard(object? sender, EventArgs e)
        {
            try
            {
                if (!_connectedAccessor())
                {
                    App.Log("[Poll] skip: not connected");
                    return;
                }

                if (DateTimeOffset.UtcNow < _suppressOutgoingUntil)
                {
                    App.Log($"[Poll] skip: suppressed until {_suppressOutgoingUntil:HH:mm:ss}");
                    return;
                }

                // Clipboards carrying the one-shot token or the offer marker were written by this
                // service from remote data, so they are never sent back.
                if (IsManagedOneShotClipboard())
                {
                    App.Log("[Poll] skip: managed one-shot clipboard");
                    return;
                }

                if (IsManagedOfferClipboard())
                {
                    App.Log("[Poll] skip: managed offer clipboard");
                    return;
                }
                if (_outgoingAckState is not null)
                {
                    App.Log("[Poll] skip: outgoing ack state active");
                    return;
                }
                if (!string.IsNullOrEmpty(_nativeSendTransferId))
                {
                    App.Log("[Poll] skip: native send in progress tid=" + _nativeSendTransferId);
                    return;
                }

                // A value of 0 means the counter could not be read. That case falls through to the
                // content checks, where signatures still prevent repeats.
                var sequence = GetClipboardSequenceNumber();
                if (sequence != 0 && sequence == _lastClipboardSequence)
                {
                    return;
                }

                // When the clipboard holds both files and text, files win and the text is not
                // sent.
                if (TryReadClipboardPaths(out var selectedPaths, out var signature))
                {
                    // The sequence number is recorded only after a successful read. If the read
                    // fails, the next tick tries the same clipboard contents again.
                    _lastClipboardSequence = sequence;
                    App.Log($"[Poll] file detected items={selectedPaths.Length} sig={signature} lastSig={_lastClipboardSignature}");
                    // The signature combines each path, length and write time, so copying the same
                    // unchanged files again produces the same signature and is skipped.
                    if (signature == _lastClipboardSignature)
                    {
                        App.Log("[Poll] skip: same signature");
                        return;
                    }

                    _lastClipboardSignature = signature;
                    // Clearing the text signature lets the same text count as new if it is copied
                    // again after these files.
                    _lastClipboardTextSignature = string.Empty;
                    // The offer goes out first with its own id, then the full send starts with a
                    // new transfer id. The send is not awaited; the semaphore turns overlapping
                    // sends into no-ops.
                    AdvertiseClipboardOffer(signature);
                    _ = SendClipboardSelectionAsync(
                        selectedPaths,
                        signature,
                        waitForRemoteReady: false,
                        Guid.NewGuid().ToString("N"));
                    return;
                }

                if (!TryReadClipboardText(out var text, out var textSignature))
                {
                    return;
                }

                // The text path also records the sequence number only once the read succeeded.
                _lastClipboardSequence = sequence;
                App.Log($"[ClipboardText] Poll detected text len={text.Length} sig={textSignature}");

                if (textSignature == _lastClipboardTextSignature)
                {
                    return;
                }

                _lastClipboardTextSignature = textSignature;
                // Clearing the file signature lets the same files count as new if they are copied
                // again after this text.
                _lastClipboardSignature = string.Empty;
                SendClipboardText(text, textSignature);
            }
            catch (Exception ex)
            {
                App.Log("[ClipboardText] Poll error: " + ex.Message);
            }
        }

        public Task<bool> SendCurrentClipboardNowAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends one selection end to end. On the native path it waits for script completion and
        /// then a paste_ready reply. Otherwise it streams every file as ordered chunks with ACK
        /// pacing, and waits for paste_ready only when asked. The finally block always resets
        /// shared send state and releases the semaphore.
        /// </summary>
        private async Task<bool> SendClipboardSelectionAsync(
            string[] paths,
            string signature,
            bool waitForRemoteReady,
            string transferId)
        {
            if (!await _sendSemaphore.WaitAsync(0))
            {
                return false;
            }

            // The finally block reads these two flags: a started but unfinished transfer clears
            // the file signature, so the same selection is not treated as already sent when it is
            // next read.
            var succeeded = false;
            var transferStarted = false;

            try
            {
                if (!_connectedAccessor())
                {
                    return false;
                }

                // Building the plan walks whole directory trees, so it runs off the dispatcher
                // thread.
                var plan = await Task.Run(() => BuildPlan(paths));
                // Nothing in the selection still exists, so nothing is sent and no progress is
                // reported.
                if (plan.Files.Count == 0 && plan.Directories.Length == 0)
                {
                    return false;
                }
                TraceDiag($"TX start transferId={transferId} items={plan.TopLevelEntries.Length} files={plan.Files.Count} totalBytes={plan.TotalBytes}");

                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = transferId,
                    Direction = ClipboardTransferDirection.Sending,
                    Status = ClipboardTransferStatus.Starting,
                    ItemsCount = plan.TopLevelEntries.Length,
                    BytesTransferred = 0,
                    TotalBytes = plan.TotalBytes,
                    Percent = 0,
                    Summary = $"Clipboard sync: sending {plan.TopLevelEntries.Length} item(s)..."
                });

                if (_executeJs is not null && _nativeServer is not null)
                {
                    // The completion id and the paste waiter are set before the script is invoked,
                    // so a fast completion or paste_ready reply already finds a matching id.
                    _nativeSendTransferId = transferId;
                    transferStarted = true;
                    _nativeSendCompleter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _manualPasteTransferId = transferId;
                    _manualPasteWaiter = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // From here the loopback server answers GET /chunk requests for this
                    // transfer's files.
                    _nativeServer.SetSenderPlan(plan, transferId);
                    var planJson = BuildNativePlanJson(plan, transferId);
                    _executeJs($"startNativeFileSend({planJson},{_nativeServer.Port},'{_nativeServer.Token}')");

                    // A native send gets at most 45 minutes. A timeout counts as failure, and so
                    // does a false result set by Start or Stop.
                    var completed = await Task.WhenAny(_nativeSendCompleter.Task, Task.Delay(TimeSpan.FromMinutes(45)));
                    var success = ReferenceEquals(completed, _nativeSendCompleter.Task) && _nativeSendCompleter.Task.IsCompletedSuccessfully && _nativeSendCompleter.Task.Result;

                    if (success)
                    {
                        // The native path always waits for paste_ready, for up to 5 minutes,
                        // whatever waitForRemoteReady says.
                        if (!await WaitForManualPasteReadyAsync(transferId))
                        {
                            ReportStatus("Clipboard sync timeout waiting for remote paste readiness.");
                            return false;
                        }

                        ReportProgress(new ClipboardTransferProgress
                        {
                            TransferId = transferId,
                            Direction = ClipboardTransferDirection.Sending,
                            Status = ClipboardTransferStatus.Completed,
                            ItemsCount = plan.TopLevelEntries.Length,
                            BytesTransferred = plan.TotalBytes,
                            TotalBytes = plan.TotalBytes,
                            Percent = 100,
                            Summary = $"Clipboard sync sent: {plan.TopLevelEntries.Length} item(s)."
                        });
                        _lastClipboardSignature = signature;
                        succeeded = true;
                    }

                    return success;
                }

                // The waiter is registered before any message goes out, so a quick paste_ready
                // cannot arrive unmatched.
                if (waitForRemoteReady)
                {
                    _manualPasteTransferId = transferId;
                    _manualPasteWaiter = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                }

                // The ACK state exists before the start message, which keeps the poll idle for the
                // whole send.
                SetupOutgoingAckState(transferId, plan.TotalBytes, plan.TopLevelEntries.Length);
                transferStarted = true;

                // Directories are included so the receiver can create folder structure before any
                // file arrives.
                _sendToPeer(SignalingMessage.Create("file_transfer_start", null, new FileTransferSessionStartDto
                {
                    TransferId = transferId,
                    TopLevelEntries = plan.TopLevelEntries,
                    Directories = plan.Directories,
                    TotalFiles = plan.Files.Count,
                    TotalBytes = plan.TotalBytes
                }));

                long bytesSent = 0;
                foreach (var file in plan.Files)
                {
                    // On disconnect the loop stops early. The code after it still runs.
                    if (!_connectedAccessor())
                    {
                        break;
                    }

                    // A zero-length file gives 0 chunks: no chunk messages are sent, and the final
                    // ACK wait gets index -1 and returns immediately.
                    var totalChunks = (int)Math.Ceiling(Math.Max(0, file.Length) / (double)ChunkSize);
                    TraceDiag($"TX file-start transferId={transferId} itemId={file.ItemId} rel={file.RelativePath} len={file.Length} chunks={totalChunks}");
                    _sendToPeer(SignalingMessage.Create("file_transfer_item_start", null, new FileTransferItemStartDto
                    {
                        TransferId = transferId,
                        ItemId = file.ItemId,
                        RelativePath = file.RelativePath,
                        Length = file.Length,
                        TotalChunks = totalChunks,
                        LastWriteUtcTicks = file.LastWriteUtcTicks
                    }));

                    // Points ACK tracking at this item and resets its acked index to -1, so ACKs
                    // for the previous item no longer match.
                    SetOutgoingAckItem(transferId, file.ItemId, file.Length);

                    // The share flags let other processes keep writing to or deleting the source
                    // while it is streamed.
                    await using var fs = new FileStream(
                        file.AbsolutePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete,
                        bufferSize: 64 * 1024,
                        options: FileOptions.Asynchronous | FileOptions.SequentialScan);

                    // One buffer is reused for every chunk of the file. That works because each
                    // chunk is base64-encoded into a new string before the next read.
                    var buffer = new byte[ChunkSize];
                    var sentForFile = 0L;
                    for (int ci = 0; ci < totalChunks; ci++)
                    {
                        var read = await fs.ReadAsync(buffer, 0, buffer.Length);
                        // If the file has shrunk since the plan was made, sending stops at end of
                        // file and fewer chunks go out than announced.
                        if (read <= 0)
                        {
                            break;
                        }

                        _sendToPeer(SignalingMessage.Create("file_transfer_item_chunk", null, new FileTransferItemChunkDto
                        {
                            TransferId = transferId,
                            ItemId = file.ItemId,
                            ChunkIndex = ci,
                            DataBase64 = Convert.ToBase64String(buffer, 0, read)
                        }));

                        bytesSent += read;
                        sentForFile += read;

                        // Checks flow control after every chunk. It can block until ACKs catch up,
                        // or for up to 30 s.
                        await WaitIfWindowExceededAsync(transferId, file.ItemId, ci);
                    }

                    // Waits until the receiver has ACKed the last chunk index, or until three 10 s
                    // waits pass without any ACK.
                    await WaitForFinalAckAsync(transferId, file.ItemId, totalChunks - 1);
                    // Adds this item's full length to the byte base, so the next item's ACK
                    // progress counts on top of it.
                    AdvanceAckBaseAfterCurrentItem(transferId, file.Length);
                    TraceDiag($"TX file-complete transferId={transferId} itemId={file.ItemId} rel={file.RelativePath} sentBytes={sentForFile} expected={file.Length}");

                    // Tells the receiver to close this item's stream and stamp its write time.
                    _sendToPeer(SignalingMessage.Create("file_transfer_item_complete", null, new FileTransferItemCompleteDto
                    {
                        TransferId = transferId,
                        ItemId = file.ItemId
                    }));
                }

                _sendToPeer(SignalingMessage.Create("file_transfer_session_complete", null, new FileTransferSessionCompleteDto
                {
                    TransferId = transferId
                }));
                TraceDiag($"TX session-complete transferId={transferId} sentBytes={bytesSent} expected={plan.TotalBytes}");

                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = transferId,
                    Direction = ClipboardTransferDirection.Sending,
                    Status = ClipboardTransferStatus.Completed,
                    ItemsCount = plan.TopLevelEntries.Length,
                    BytesTransferred = plan.TotalBytes,
                    TotalBytes = plan.TotalBytes,
                    Percent = 100,
                    Summary = $"Clipboard sync sent: {plan.TopLevelEntries.Length} item(s)."
                });

                // Recording the signature marks this selection as sent, so a later poll that reads
                // it again skips it.
                _lastClipboardSignature = signature;
                succeeded = true;

                if (waitForRemoteReady)
                {
                    // Only reached when the caller asked to wait; the 5-minute limit is in
                    // WaitForManualPasteReadyAsync.
                    var ok = await WaitForManualPasteReadyAsync(transferId);
                    if (!ok)
                    {
                        ReportStatus("Clipboard sync timeout waiting for remote paste readiness.");
                    }

                    return ok;
                }

                return true;
            }
            catch (Exception ex)
            {
                ReportStatus("Clipboard sync error: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path, so the poll's guards see an idle service again and the
                // next send can take the semaphore.
                _manualPasteTransferId = string.Empty;
                _manualPasteWaiter = null;
                _nativeSendTransferId = string.Empty;
                _nativeSendCompleter = null;
                _nativeServer?.ClearSenderPlan();
                ClearOutgoingAckState();
                _sendSemaphore.Release();
                if (transferStarted && !succeeded)
                {
                    _lastClipboardSignature = string.Empty;
                }
            }
        }

        /// <summary>
        /// Builds the plan object for the script by hand. Strings go through JsonSerializer so they
        /// are quoted and escaped, while numbers are appended as-is. The shape is
        /// {"transferId":…,"totalBytes":…,"topLevelEntries":[…],"directories":[…],"files":[{"itemId":…,…}]}.
        /// </summary>
        private static string BuildNativePlanJson(OutgoingPlan plan, string transferId)
        {
            var sb = new StringBuilder(512);
            sb.Append("{\"transferId\":");
            sb.Append(JsonSerializer.Serialize(transferId));
            sb.Append(",\"totalBytes\":");
            sb.Append(plan.TotalBytes);
            sb.Append(",\"topLevelEntries\":");
            sb.Append(JsonSerializer.Serialize(plan.TopLevelEntries));
            sb.Append(",\"directories\":");
            sb.Append(JsonSerializer.Serialize(plan.Directories));
            sb.Append(",\"files\":[");
            for (int i = 0; i < plan.Files.Count; i++)
            {
                var file = plan.Files[i];
                if (i > 0) sb.Append(',');
                // Uses the same chunk-count formula as the signaling path and ServeChunkAsync, so
                // the script asks for exactly the indices the server can serve.
                var totalChunks = (int)Math.Ceiling(Math.Max(0L, file.Length) / (double)ChunkSize);
                sb.Append("{\"itemId\":");
                sb.Append(JsonSerializer.Serialize(file.ItemId));
                sb.Append(",\"relativePath\":");
                sb.Append(JsonSerializer.Serialize(file.RelativePath));
                sb.Append(",\"length\":");
                sb.Append(file.Length);
                sb.Append(",\"totalChunks\":");
                sb.Append(totalChunks);
                sb.Append(",\"lastWriteUtcTicks\":");
                sb.Append(file.LastWriteUtcTicks);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Tells the peer which top-level names are about to arrive, before any bytes are sent. It
        /// re-reads the clipboard itself instead of taking the caller's paths, and builds a full
        /// plan on the dispatcher thread to get totals. Any exception is swallowed.
        /// </summary>
        private void AdvertiseClipboardOffer(string signature)
        {
            try
            {
                if (!_connectedAccessor())
                {
                    return;
                }

                if (!TryReadClipboardPaths(out var selectedPaths, out _))
                {
                    return;
                }

                var plan = BuildPlan(selectedPaths);
                if (plan.TopLevelEntries.Length == 0)
                {
                    return;
                }

                // The offer id is separate from the later transfer id, so the receiver puts offer
                // placeholders and received data in different folders.
                var offerId = Guid.NewGuid().ToString("N");
                _lastOfferedPaths = selectedPaths;
                _lastOfferedSignature = signature;
                _lastOfferedTransferId = offerId;

                _sendToPeer(SignalingMessage.Create("file_transfer_clipboard_offer", null, new FileTransferClipboardOfferDto
                {
                    OfferId = offerId,
                    Signature = signature,
                    TopLevelFileEntries = plan.TopLevelFiles,
                    TopLevelDirectoryEntries = plan.TopLevelDirectories,
                    TotalBytes = plan.TotalBytes
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the whole text in one message. Failures are only logged, and the signature already
        /// recorded by the poll stays set.
        /// </summary>
        private void SendClipboardText(string text, string signature)
        {
            try
            {
                if (!_connectedAccessor())
                {
                    return;
                }

                App.Log($"[ClipboardText] TX text len={text.Length} sig={signature}");
                _sendToPeer(SignalingMessage.Create("clipboard_text_sync", null, new ClipboardTextSyncDto
                {
                    Text = text,
                    Signature = signature
                }));
            }
            catch (Exception ex)
            {
                App.Log("[ClipboardText] TX error: " + ex.Message);
            }
        }

        /// <summary>
        /// The handler is async void, so its own try/catch around the clipboard write is what keeps
        /// write failures from escaping.
        /// </summary>
        private async void HandleClipboardTextSync(SignalingMessage message)
        {
            var dto = message.GetPayload<ClipboardTextSyncDto>();
            if (dto is null)
            {
                return;
            }

            if (string.IsNullOrEmpty(dto.Text))
            {
                return;
            }

            App.Log($"[ClipboardText] RX text len={dto.Text.Length} sig={dto.Signature}");

            try
            {
                // Send priority puts the clipboard write ahead of other pending dispatcher work.
                await _dispatcher.InvokeAsync(() =>
                {
                    Clipboard.SetText(dto.Text, TextDataFormat.UnicodeText);
                }, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                App.Log("[ClipboardText] RX error: " + ex.Message);
                return;
            }

            App.Log("[ClipboardText] RX text applied to system clipboard");

            // Recording the new sequence number and signature after writing means the next poll
            // sees no change and does not echo this text.
            _lastClipboardSequence = GetClipboardSequenceNumber();
            // Both sides hash the UTF-8 text with SHA-256, so recomputing the signature here gives
            // the same value when the peer left it empty.
            _lastClipboardTextSignature = string.IsNullOrWhiteSpace(dto.Signature)
                ? ComputeTextSignature(dto.Text)
                : dto.Signature;
            _lastClipboardSignature = string.Empty;
            // Blocks outgoing sync for 2 s as a further guard against echoing.
            _suppressOutgoingUntil = DateTimeOffset.UtcNow.AddSeconds(2);
        }

        private void HandleSessionStart(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferSessionStartDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId))
            {
                return;
            }

            // Each transfer gets its own folder under the temp clipboard folder. A null result
            // means the id did not resolve to a proper subfolder, and the session is ignored.
            var root = GetClipboardTransferRoot(payload.TransferId);
            if (root is null)
            {
                return;
            }

            Directory.CreateDirectory(root);

            // Negative totals from the peer are clamped to 0. A TotalBytes of 0 later turns off
            // the byte checks at session completion.
            var session = new IncomingSession
            {
                TransferId = payload.TransferId,
                RootPath = root,
                TopLevelEntries = payload.TopLevelEntries ?? Array.Empty<string>(),
                TotalBytes = Math.Max(0L, payload.TotalBytes),
                TotalFiles = Math.Max(0, payload.TotalFiles)
            };

            // All listed directories are created up front. Entries that resolve outside the root
            // are skipped silently.
            foreach (var dir in payload.Directories ?? Array.Empty<string>())
            {
                var fullDir = GetSafeExtractPath(root, dir);
                if (fullDir is not null)
                {
                    Directory.CreateDirectory(fullDir);
                }
            }

            // Registered under the lock because native chunk writes read this table from
            // thread-pool threads.
            lock (_incomingLock)
            {
                _incoming[payload.TransferId] = session;
            }

            ReportProgress(new ClipboardTransferProgress
            {
                TransferId = payload.TransferId,
                Direction = ClipboardTransferDirection.Receiving,
                Status = ClipboardTransferStatus.Starting,
                ItemsCount = session.TopLevelEntries.Length,
                BytesTransferred = 0,
                TotalBytes = session.TotalBytes,
                Percent = 0,
                Summary = $"Clipboard sync: receiving {session.TopLevelEntries.Length} item(s)..."
            });
        }

        private void HandleItemStart(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferItemStartDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId) || string.IsNullOrWhiteSpace(payload.ItemId))
            {
                return;
            }

            // The lock covers only the lookup; the file is created without holding it.
            IncomingSession? session;
            lock (_incomingLock)
            {
                if (!_incoming.TryGetValue(payload.TransferId, out session))
                {
                    return;
                }
            }

            // A path that resolves outside the session root drops the item. Its later chunks then
            // find no file and are ignored.
            var output = GetSafeExtractPath(session.RootPath, payload.RelativePath);
            if (output is null)
            {
                return;
            }

            var dir = Path.GetDirectoryName(output);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // FileMode.Create truncates a leftover file of the same name. This stream's handle is
            // also what native chunk writes target with RandomAccess.
            var fs = new FileStream(
                output,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);

            var incomingFile = new IncomingFile
            {
                ItemId = payload.ItemId,
                RelativePath = payload.RelativePath,
                TotalChunks = Math.Max(0, payload.TotalChunks),
                LastWriteUtcTicks = payload.LastWriteUtcTicks,
                Stream = fs
            };
            TraceDiag($"RX file-start transferId={payload.TransferId} itemId={payload.ItemId} rel={payload.RelativePath} expectedLen={payload.Length} chunks={payload.TotalChunks}");

            // Once the file is added, chunks for this item are accepted; chunks that arrive before
            // this are dropped by HandleItemChunk.
            lock (_incomingLock)
            {
                session.Files[payload.ItemId] = incomingFile;
            }
        }

        /// <summary>
        /// Accepts chunks strictly in order, starting at index 0. Anything else is not written and
        /// only triggers an ACK of the contiguous prefix; before the first chunk that ACK index is
        /// -1.
        /// </summary>
        private void HandleItemChunk(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferItemChunkDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId) || string.IsNullOrWhiteSpace(payload.ItemId))
            {
                return;
            }

            if (!_incoming.TryGetValue(payload.TransferId, out var session))
            {
                return;
            }

            if (!session.Files.TryGetValue(payload.ItemId, out var file) || file.Stream is null)
            {
                return;
            }

            if (payload.ChunkIndex < file.NextExpectedChunk)
            {
                // Duplicate retransmit of an already committed chunk: ACK current prefix only.
                _sendToPeer(SignalingMessage.Create("file_transfer_item_ack", null, new FileTransferItemAckDto
                {
                    TransferId = payload.TransferId,
                    ItemId = payload.ItemId,
                    AckChunkIndex = file.NextExpectedChunk - 1
                }));
                return;
            }

            if (payload.ChunkIndex > file.NextExpectedChunk)
            {
                // Out-of-order chunk: drop and keep contiguous ACK prefix.
                _sendToPeer(SignalingMessage.Create("file_transfer_item_ack", null, new FileTransferItemAckDto
                {
                    TransferId = payload.TransferId,
                    ItemId = payload.ItemId,
                    AckChunkIndex = file.NextExpectedChunk - 1
                }));
                return;
            }

            // Writing at the stream's current position is correct only because chunks are
            // committed in index order.
            var data = Convert.FromBase64String(payload.DataBase64);
            file.Stream.Write(data, 0, data.Length);
            file.NextExpectedChunk++;
            session.BytesReceived += data.LongLength;
            if (payload.ChunkIndex == 0)
            {
                TraceDiag($"RX first-chunk transferId={payload.TransferId} itemId={payload.ItemId} bytes={data.Length}");
            }

            // Uses the same 250 ms or last-chunk throttle as the native path.
            var now = DateTimeOffset.UtcNow;
            if ((now - session.LastProgressAt) >= TimeSpan.FromMilliseconds(250) ||
                file.NextExpectedChunk == file.TotalChunks)
            {
                var pct = session.TotalBytes <= 0 ? 0d : Math.Min(100d, (session.BytesReceived * 100d) / session.TotalBytes);
                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = payload.TransferId,
                    Direction = ClipboardTransferDirection.Receiving,
                    Status = ClipboardTransferStatus.InProgress,
                    ItemsCount = session.TopLevelEntries.Length,
                    BytesTransferred = session.BytesReceived,
                    TotalBytes = session.TotalBytes,
                    Percent = pct,
                    Summary = $"Clipboard sync: receiving {session.TopLevelEntries.Length} item(s)..."
                });
                session.LastProgressAt = now;
            }

            // Batch ACK to reduce chatter while keeping sender window progress.
            if ((file.NextExpectedChunk % AckIntervalChunks) == 0 || file.NextExpectedChunk == file.TotalChunks)
            {
                _sendToPeer(SignalingMessage.Create("file_transfer_item_ack", null, new FileTransferItemAckDto
                {
                    TransferId = payload.TransferId,
                    ItemId = payload.ItemId,
                    AckChunkIndex = file.NextExpectedChunk - 1
                }));
            }
        }

        /// <summary>
        /// Raises the sender's acked index, reports progress when it grows, and wakes whichever
        /// window or final-ACK wait is pending.
        /// </summary>
        private void HandleItemAck(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferItemAckDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId) || string.IsNullOrWhiteSpace(payload.ItemId))
            {
                return;
            }

            TaskCompletionSource<int>? waiter = null;
            lock (_ackLock)
            {
                // ACKs that arrive when no send is active, or for another transfer, or for an item
                // already finished, are dropped.
                if (_outgoingAckState is null)
                    return;
                if (!string.Equals(_outgoingAckState.TransferId, payload.TransferId, StringComparison.Ordinal))
                    return;
                if (!string.Equals(_outgoingAckState.ItemId, payload.ItemId, StringComparison.Ordinal))
                    return;
                // The index only moves forward, so late or duplicate ACKs with lower indices are
                // harmless.
                if (payload.AckChunkIndex > _outgoingAckState.AckedChunkIndex)
                    _outgoingAckState.AckedChunkIndex = payload.AckChunkIndex;
                if (_outgoingAckState.AckedChunkIndex > _outgoingAckState.LastReportedAckedChunkIndex)
                {
                    // Estimates bytes from the chunk index. For example, ACK 31 on a 10 MiB item
                    // gives min(10 MiB, 32 × 256 KiB) = 8 MiB, which is then added to bytes from
                    // earlier items.
                    var ackedNowBytes = Math.Min(_outgoingAckState.CurrentItemLength, (_outgoingAckState.AckedChunkIndex + 1L) * ChunkSize);
                    var totalAckedBytes = _outgoingAckState.BytesAckedBeforeCurrentItem + ackedNowBytes;
                    var percent = _outgoingAckState.TotalBytes <= 0
                        ? 0d
                        : Math.Min(100d, (totalAckedBytes * 100d) / _outgoingAckState.TotalBytes);
                    ReportProgress(new ClipboardTransferProgress
                    {
                        TransferId = _outgoingAckState.TransferId,
                        Direction = ClipboardTransferDirection.Sending,
                        Status = ClipboardTransferStatus.InProgress,
                        ItemsCount = _outgoingAckState.ItemsCount,
                        BytesTransferred = totalAckedBytes,
                        TotalBytes = _outgoingAckState.TotalBytes,
                        Percent = percent,
                        Summary = $"Clipboard sync: sending {_outgoingAckState.ItemsCount} item(s)..."
                    });
                    _outgoingAckState.LastReportedAckedChunkIndex = _outgoingAckState.AckedChunkIndex;
                }
                // The waiter is taken under the lock but completed after releasing it. The woken
                // wait re-reads the state itself, so the value passed in is not relied on.
                waiter = _outgoingAckState.Waiter;
            }

            waiter?.TrySetResult(payload.AckChunkIndex);
        }

        private void HandleItemComplete(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferItemCompleteDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId) || string.IsNullOrWhiteSpace(payload.ItemId))
            {
                return;
            }

            IncomingSession? session;
            IncomingFile? file;
            lock (_incomingLock)
            {
                if (!_incoming.TryGetValue(payload.TransferId, out session))
                {
                    return;
                }
                if (!session.Files.TryGetValue(payload.ItemId, out file))
                {
                    return;
                }
            }

            try
            {
                // Closing the stream first flushes all writes, so the write time set next is not
                // overwritten by a later flush.
                file.Stream?.Dispose();
                var output = GetSafeExtractPath(session.RootPath, file.RelativePath);
                if (output is not null && File.Exists(output))
                {
                    if (file.LastWriteUtcTicks > 0)
                    {
                        File.SetLastWriteTimeUtc(output, new DateTime(file.LastWriteUtcTicks, DateTimeKind.Utc));
                    }

                    var actualLen = new FileInfo(output).Length;
                    TraceDiag($"RX file-complete transferId={payload.TransferId} itemId={payload.ItemId} rel={file.RelativePath} writtenBytes={actualLen}");
                }
            }
            catch
            {
                // Ignore per-file close/apply failures to keep the rest of the transfer alive.
            }
            finally
            {
                // The item is removed and counted even when closing or stamping failed, so one bad
                // file does not block session completion.
                lock (_incomingLock)
                {
                    session.Files.Remove(payload.ItemId);
                    session.FilesCompleted++;
                }
            }
        }

        /// <summary>
        /// Closes out a receiving session. If bytes or top-level entries are missing, the session
        /// is reported as failed. Otherwise the received top-level items are placed on the
        /// clipboard with a one-shot token, echo suppression is armed, and paste_ready is sent back
        /// to the sender.
        /// </summary>
        private async Task HandleSessionCompleteAsync(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferSessionCompleteDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId))
            {
                return;
            }

            IncomingSession? session;
            lock (_incomingLock)
            {
                if (!_incoming.TryGetValue(payload.TransferId, out session))
                {
                    return;
                }
            }

            // Waits 80 ms, then closes every stream whose item_complete never arrived.
            await Task.Delay(80);

            lock (_incomingLock)
            {
                foreach (var file in session.Files.Values)
                {
                    try
                    {
                        file.Stream?.Dispose();
                    }
                    catch
                    {
                    }
                }
                session.Files.Clear();
            }

            // Only top-level names that actually exist on disk are offered to the clipboard.
            var localCandidates = session.TopLevelEntries
                .Select(name => Path.Combine(session.RootPath, name))
                .Where(path => File.Exists(path) || Directory.Exists(path))
                .ToArray();

            // Sums every file under the session root, so leftovers already in that folder also
            // count.
            var diskBytes = ComputeDirectorySizeSafe(session.RootPath);
            var expectedBytes = Math.Max(0L, session.TotalBytes);
            var receivedBytes = Math.Max(0L, session.BytesReceived);
            // Fails when there is an expected size and either the counted bytes or the bytes on
            // disk fall short, or when no top-level entry exists. For example, expecting 1,000,000
            // bytes with 1,000,000 counted but 900,000 on disk fails.
            if ((expectedBytes > 0 && (receivedBytes < expectedBytes || diskBytes < expectedBytes)) || localCandidates.Length == 0)
            {
                ReportStatus("Clipboard sync failed: transfer incomplete.");
                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = payload.TransferId,
                    Direction = ClipboardTransferDirection.Receiving,
                    Status = ClipboardTransferStatus.Failed,
                    ItemsCount = session.TopLevelEntries.Length,
                    BytesTransferred = receivedBytes,
                    TotalBytes = expectedBytes,
                    Percent = expectedBytes <= 0 ? 0 : Math.Min(100d, receivedBytes * 100d / expectedBytes),
                    Summary = "Clipboard sync failed: transfer incomplete."
                });
                // The failed session is forgotten, but its folder and partial files stay on disk.
                lock (_incomingLock)
                {
                    _incoming.Remove(payload.TransferId);
                }
                return;
            }

            TraceDiag($"RX session-complete transferId={payload.TransferId} items={localCandidates.Length} receivedBytes={session.BytesReceived} expected={session.TotalBytes} diskBytes={diskBytes}");

            if (localCandidates.Length > 0)
            {
                var clipboardItems = new StringCollection();
                clipboardItems.AddRange(localCandidates);
                // Files are placed on the clipboard before the token is added, because
                // SetOneShotToken rebuilds the clipboard from the file list it finds there.
                await _dispatcher.InvokeAsync(() => SetClipboardFiles(clipboardItems), DispatcherPriority.Send);
                _pendingOneShotToken = Guid.NewGuid().ToString("N");
                // The new token is set in the field before the clipboard write, so the cleanup
                // tick compares against the same value.
                await _dispatcher.InvokeAsync(() => SetOneShotToken(_pendingOneShotToken), DispatcherPriority.Send);
                _oneShotCleanupTimer.Start();
                // Six seconds of suppression, plus the sequence number and signature recorded
                // next, keep the poll from sending these files back.
                _suppressOutgoingUntil = DateTimeOffset.UtcNow.AddSeconds(6);
                _lastClipboardSequence = GetClipboardSequenceNumber();
                // The cleanup tick treats any later sequence number as a possible paste.
                _pendingOneShotClipboardSequence = _lastClipboardSequence;
                // These paths lie under the temp clipboard folder, which TryReadClipboardPaths
                // already filters out; the signature is recorded as well.
                _lastClipboardSignature = ComputeClipboardSignature(localCandidates);
                _lastClipboardTextSignature = string.Empty;
                // Unblocks the sender's WaitForManualPasteReadyAsync. The session-complete DTO
                // shape is reused, since it carries only the transfer id.
                _sendToPeer(SignalingMessage.Create("file_transfer_paste_ready", null, new FileTransferSessionCompleteDto
                {
                    TransferId = payload.TransferId
                }));
                ReportStatus($"Clipboard synced: {localCandidates.Length} item(s).");
                ReportProgress(new ClipboardTransferProgress
                {
                    TransferId = payload.TransferId,
                    Direction = ClipboardTransferDirection.Receiving,
                    Status = ClipboardTransferStatus.Completed,
                    ItemsCount = localCandidates.Length,
                    BytesTransferred = session.TotalBytes,
                    TotalBytes = session.TotalBytes,
                    Percent = 100,
                    Summary = $"Clipboard sync received: {localCandidates.Length} item(s)."
                });
            }

            lock (_incomingLock)
            {
                _incoming.Remove(payload.TransferId);
            }
        }

        /// <summary>
        /// Prepares placeholder clipboard contents for an advertised selection. It wipes and
        /// recreates the offer's folder, creates each top-level directory as an empty folder, and
        /// adds file entries as paths only, creating nothing on disk for them. The clipboard then
        /// gets the offer marker.
        /// </summary>
        private async void HandleClipboardOffer(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferClipboardOfferDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.OfferId))
            {
                return;
            }

            var root = GetClipboardTransferRoot(payload.OfferId);
            if (root is null)
            {
                return;
            }

            try
            {
                // Removes anything left from an earlier offer with the same id. Delete errors are
                // ignored.
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, recursive: true);
                }
            }
            catch
            {
            }

            Directory.CreateDirectory(root);

            var clipboardItems = new StringCollection();
            foreach (var dir in payload.TopLevelDirectoryEntries ?? Array.Empty<string>())
            {
                var full = GetSafeExtractPath(root, dir);
                if (full is null)
                {
                    continue;
                }

                Directory.CreateDirectory(full);
                clipboardItems.Add(full);
            }

            foreach (var file in payload.TopLevelFileEntries ?? Array.Empty<string>())
            {
                var full = GetSafeExtractPath(root, file);
                if (full is null)
                {
                    continue;
                }

                clipboardItems.Add(full);
            }

            // Nothing is written to the clipboard if every entry resolved outside the offer
            // folder.
            if (clipboardItems.Count == 0)
            {
                return;
            }

            try
            {
                await _dispatcher.InvokeAsync(() => SetClipboardFiles(clipboardItems, payload.OfferId), DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                App.Log("[Clipboard] Offer RX error: " + ex.Message);
                return;
            }
            _lastClipboardSequence = GetClipboardSequenceNumber();
            _lastClipboardSignature = string.Empty;
            _lastClipboardTextSignature = string.Empty;
            // While the offer marker stays on the clipboard, the poll skips it through
            // IsManagedOfferClipboard. The 6 s suppression and fresh baselines cover the moment
            // right after the write.
            _suppressOutgoingUntil = DateTimeOffset.UtcNow.AddSeconds(6);

            ReportStatus($"Clipboard ready: {clipboardItems.Count} item(s). Paste to start transfer.");
        }

        /// <summary>
        /// Writes a file-drop list whose Preferred DropEffect is DragDropEffects.Copy as a 4-byte
        /// integer, so a paste copies the files. When an offer id is given it is added under the
        /// custom format the poll and cleanup checks look for.
        /// </summary>
        private static void SetClipboardFiles(StringCollection files, string? offerId = null)
        {
            var data = new DataObject();
            data.SetFileDropList(files);
            var dropEffect = new MemoryStream();
            dropEffect.Write(BitConverter.GetBytes((int)DragDropEffects.Copy), 0, 4);
            data.SetData("Preferred DropEffect", dropEffect);

            if (!string.IsNullOrWhiteSpace(offerId))
            {
                data.SetData("HMWMC_ClipboardOffer", offerId);
            }

            // Passing true keeps the data on the clipboard after this process exits.
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Rebuilds the clipboard so it holds the current file list and drop effect plus the token.
        /// Any other formats on the clipboard are dropped. A blank token or an empty clipboard
        /// leaves the clipboard unchanged.
        /// </summary>
        private static void SetOneShotToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            var existing = Clipboard.GetDataObject();
            if (existing is null)
            {
                return;
            }

            var data = new DataObject();
            if (existing.GetDataPresent(DataFormats.FileDrop))
            {
                var raw = existing.GetData(DataFormats.FileDrop);
                // The file list can come back as either a string array or a StringCollection, and
                // both are handled.
                if (raw is string[] strings && strings.Length > 0)
                {
                    var collection = new StringCollection();
                    collection.AddRange(strings);
                    data.SetFileDropList(collection);
                }
                else if (raw is StringCollection list && list.Count > 0)
                {
                    data.SetFileDropList(list);
                }
            }

            if (existing.GetDataPresent("Preferred DropEffect"))
            {
                var drop = existing.GetData("Preferred DropEffect");
                if (drop is MemoryStream ms)
                {
                    // The drop-effect bytes are copied into a new stream instead of reusing the
                    // object read from the clipboard.
                    data.SetData("Preferred DropEffect", new MemoryStream(ms.ToArray()));
                }
                else if (drop is byte[] bytes)
                {
                    data.SetData("Preferred DropEffect", new MemoryStream(bytes));
                }
            }

            data.SetData("HMWMC_OneShotToken", token);
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Returns false for missing, blank or oversized text and for any clipboard exception, such
        /// as another process holding the clipboard open.
        /// </summary>
        private static bool TryReadClipboardText(out string text, out string signature)
        {
            text = string.Empty;
            signature = string.Empty;

            try
            {
                if (!Clipboard.ContainsText(TextDataFormat.UnicodeText))
                {
                    return false;
                }

                text = Clipboard.GetText(TextDataFormat.UnicodeText);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }

                if (text.Length > MaxClipboardTextChars)
                {
                    return false;
                }

                signature = ComputeTextSignature(text);
                return !string.IsNullOrWhiteSpace(signature);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns only existing paths that lie outside the temp clipboard folder, with duplicates
        /// removed case-insensitively. If nothing is left it returns false, so a clipboard holding
        /// only received files never counts as a new local copy.
        /// </summary>
        private static bool TryReadClipboardPaths(out string[] paths, out string signature)
        {
            paths = Array.Empty<string>();
            signature = string.Empty;

            try
            {
                if (!Clipboard.ContainsFileDropList())
                {
                    return false;
                }

                paths = Clipboard.GetFileDropList()
                    .Cast<string>()
                    .Where(path => File.Exists(path) || Directory.Exists(path))
                    .Where(path => !IsInternalClipboardTempPath(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (paths.Length == 0)
                {
                    return false;
                }

                signature = ComputeClipboardSignature(paths);
                return !string.IsNullOrWhiteSpace(signature);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares resolved paths as case-insensitive prefixes of the temp clipboard folder. A
        /// path that cannot be resolved counts as not internal.
        /// </summary>
        private static bool IsInternalClipboardTempPath(string path)
        {
            try
            {
                var normalized = Path.GetFullPath(path);
                var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "HMWMC", "Clipboard"));
                return normalized.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears received files from the clipboard after one paste. While the token is still
        /// present, each tick waits until the sequence number has moved past the recorded one and a
        /// shell paste format reports an effect. If the token vanishes or is replaced, the timer
        /// stops and the baselines are reset without clearing anything.
        /// </summary>
        private void OnOneShotCleanupTick(object? sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_pendingOneShotToken))
                {
                    _oneShotCleanupTimer.Stop();
                    return;
                }

                var data = Clipboard.GetDataObject();
                if (data is null)
                {
                    // An unreadable clipboard is treated as "keep waiting", not as a change.
                    return;
                }

                if (!data.GetDataPresent("HMWMC_OneShotToken"))
                {
                    // The user copied something else, so the pending token is dropped and the new
                    // content becomes the baseline for the poll.
                    _pendingOneShotToken = string.Empty;
                    _pendingOneShotClipboardSequence = 0;
                    _oneShotCleanupTimer.Stop();
                    _lastClipboardSequence = GetClipboardSequenceNumber();
                    _lastClipboardSignature = string.Empty;
                    _lastClipboardTextSignature = string.Empty;
                    return;
                }

                var token = data.GetData("HMWMC_OneShotToken") as string;
                if (!string.Equals(token, _pendingOneShotToken, StringComparison.Ordinal))
                {
                    _pendingOneShotToken = string.Empty;
                    _pendingOneShotClipboardSequence = 0;
                    _oneShotCleanupTimer.Stop();
                    _lastClipboardSequence = GetClipboardSequenceNumber();
                    _lastClipboardSignature = string.Empty;
                    _lastClipboardTextSignature = string.Empty;
                    return;
                }

                // An unchanged sequence number means nothing has touched the clipboard since the
                // token was written.
                if (GetClipboardSequenceNumber() == _pendingOneShotClipboardSequence)
                {
                    return;
                }

                // The clipboard changed but no paste result was recorded, so the tick keeps
                // waiting.
                if (!HasPasteBeenConsumed(data))
                {
                    return;
                }

                // After clearing, the same data can only be pasted again if it is copied again,
                // which the status message tells the user.
                Clipboard.Clear();
                _lastClipboardSequence = GetClipboardSequenceNumber();
                _lastClipboardSignature = string.Empty;
                _lastClipboardTextSignature = string.Empty;
                _pendingOneShotToken = string.Empty;
                _pendingOneShotClipboardSequence = 0;
                _oneShotCleanupTimer.Stop();
                ReportStatus("Clipboard transfer consumed. Copy again to paste again.");
            }
            catch
            {
            }

        }

        /// <summary>
        /// A paste counts as consumed when any of three shell clipboard formats holds an effect
        /// other than None. The formats are checked in order and the first hit wins.
        /// </summary>
        private static bool HasPasteBeenConsumed(IDataObject data)
        {
            if (ReadDropEffect(data, "Performed DropEffect") != DragDropEffects.None)
            {
                return true;
            }

            if (ReadDropEffect(data, "Logical Performed DropEffect") != DragDropEffects.None)
            {
                return true;
            }

            if (ReadDropEffect(data, "Paste Succeeded") != DragDropEffects.None)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true while received files still carry the one-shot token. A read failure counts
        /// as not managed.
        /// </summary>
        private static bool IsManagedOneShotClipboard()
        {
            try
            {
                var data = Clipboard.GetDataObject();
                return data is not null && data.GetDataPresent("HMWMC_OneShotToken");
            }
            catch
            {
                return false;
            }
        }

        private static bool IsManagedOfferClipboard()
        {
            try
            {
                var data = Clipboard.GetDataObject();
                return data is not null && data.GetDataPresent("HMWMC_ClipboardOffer");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a DragDropEffects value stored as a stream, a byte array of at least 4 bytes, an
        /// int or a short. Byte forms are decoded with BitConverter, using machine byte order.
        /// Anything absent or unrecognised yields None.
        /// </summary>
        private static DragDropEffects ReadDropEffect(IDataObject data, string format)
        {
            if (!data.GetDataPresent(format))
            {
                return DragDropEffects.None;
            }

            var raw = data.GetData(format);
            if (raw is MemoryStream ms)
            {
                var bytes = ms.ToArray();
                if (bytes.Length >= 4)
                {
                    return (DragDropEffects)BitConverter.ToInt32(bytes, 0);
                }
            }

            if (raw is byte[] bytesArr && bytesArr.Length >= 4)
            {
                return (DragDropEffects)BitConverter.ToInt32(bytesArr, 0);
            }

            if (raw is int i)
            {
                return (DragDropEffects)i;
            }

            if (raw is short s)
            {
                return (DragDropEffects)s;
            }

            return DragDropEffects.None;
        }

        private void HandlePasteReady(SignalingMessage message)
        {
            var payload = message.GetPayload<FileTransferSessionCompleteDto>();
            if (payload is null || string.IsNullOrWhiteSpace(payload.TransferId))
            {
                return;
            }

            // Only the transfer currently being waited on is completed; replies for any other
            // transfer are ignored.
            if (!string.Equals(payload.TransferId, _manualPasteTransferId, StringComparison.Ordinal))
            {
                return;
            }

            _manualPasteWaiter?.TrySetResult(true);
        }

        /// <summary>
        /// Returns false immediately when no waiter is registered for this id. Otherwise it waits
        /// up to 300,000 ms (5 minutes) for paste_ready.
        /// </summary>
        private async Task<bool> WaitForManualPasteReadyAsync(string transferId)
        {
            if (!string.Equals(transferId, _manualPasteTransferId, StringComparison.Ordinal))
            {
                return false;
            }

            var waiter = _manualPasteWaiter;
            if (waiter is null)
            {
                return false;
            }

            var completed = await Task.WhenAny(waiter.Task, Task.Delay(300_000));
            return ReferenceEquals(completed, waiter.Task) && waiter.Task.Result;
        }

        /// <summary>
        /// Turns the selection into wire entries. Every file gets a new Guid item id and a
        /// '/'-separated relative path under a unique top-level name. Only directories that are
        /// top-level or hold files are listed; empty subfolders are not. Length and write time are
        /// read once here, and the chunk counts derive from them.
        /// </summary>
        private static OutgoingPlan BuildPlan(string[] selectedPaths)
        {
            var normalized = selectedPaths
                .Where(path => File.Exists(path) || Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var usedTopLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var topLevelEntries = new List<string>();
            var topLevelFiles = new List<string>();
            var topLevelDirectories = new List<string>();
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<FileEntry>();
            long totalBytes = 0;

            foreach (var source in normalized)
            {
                var topName = GetItemName(source);
                // Two selected files both named a.txt, from different folders, become "a.txt" and
                // "a.txt_1".
                var uniqueTopName = MakeUniqueName(topName, usedTopLevel);
                topLevelEntries.Add(uniqueTopName);

                if (File.Exists(source))
                {
                    topLevelFiles.Add(uniqueTopName);
                    var fi = new FileInfo(source);
                    files.Add(new FileEntry
                    {
                        ItemId = Guid.NewGuid().ToString("N"),
                        AbsolutePath = source,
                        RelativePath = uniqueTopName,
                        Length = fi.Length,
                        LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks
                    });
                    totalBytes += fi.Length;
                    continue;
                }

                topLevelDirectories.Add(uniqueTopName);
                directories.Add(uniqueTopName);

                foreach (var filePath in EnumerateFilesSafe(source))
                {
                    // Separators are normalised to '/' for the wire; GetSafeExtractPath converts
                    // them back on the receiving side.
                    var rel = Path.GetRelativePath(source, filePath).Replace('\\', '/');
                    var full = uniqueTopName + "/" + rel;
                    // Only each file's immediate parent is recorded. Intermediate levels appear on
                    // the receiver because Directory.CreateDirectory creates the whole chain.
                    var parent = Path.GetDirectoryName(full)?.Replace('\\', '/');
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        directories.Add(parent);
                    }

                    var fi = new FileInfo(filePath);
                    files.Add(new FileEntry
                    {
                        ItemId = Guid.NewGuid().ToString("N"),
                        AbsolutePath = filePath,
                        RelativePath = full,
                        Length = fi.Length,
                        LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks
                    });
                    totalBytes += fi.Length;
                }
            }

            return new OutgoingPlan
            {
                TopLevelEntries = topLevelEntries.ToArray(),
                TopLevelFiles = topLevelFiles.ToArray(),
                TopLevelDirectories = topLevelDirectories.ToArray(),
                Directories = directories.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                Files = files,
                TotalBytes = totalBytes
            };
        }

        /// <summary>
        /// Returns at once when the sent index is within 128 of the acked index, or when ACK state
        /// now belongs to another transfer or item. For example, sent index 200 with acked 63 is
        /// 137 ahead, so it waits. Each ACK restarts the 10 s wait; three consecutive timeouts (30
        /// s) let sending continue anyway.
        /// </summary>
        private async Task WaitIfWindowExceededAsync(string transferId, string itemId, int sentChunkIndex)
        {
            var timeoutStreak = 0;

            while (true)
            {
                TaskCompletionSource<int>? waiter;
                lock (_ackLock)
                {
                    if (_outgoingAckState is null ||
                        !string.Equals(_outgoingAckState.TransferId, transferId, StringComparison.Ordinal) ||
                        !string.Equals(_outgoingAckState.ItemId, itemId, StringComparison.Ordinal))
                        return;

                    var acked = _outgoingAckState.AckedChunkIndex;
                    if ((sentChunkIndex - acked) <= MaxInFlightChunks)
                        return;

                    waiter = _outgoingAckState.Waiter;
                    // A waiter that HandleItemAck already completed is replaced, so the next wait
                    // does not return at once on a stale result.
                    if (waiter is null || waiter.Task.IsCompleted)
                    {
                        waiter = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                        _outgoingAckState.Waiter = waiter;
                    }
                }

                var completed = await Task.WhenAny(waiter.Task, Task.Delay(10000));
                if (ReferenceEquals(completed, waiter.Task))
                {
                    timeoutStreak = 0;
                    continue;
                }

                timeoutStreak++;
                ReportStatus("Clipboard sync: waiting for receiver ACK...");
                if (timeoutStreak >= 3)
                {
                    // Stop hard-blocking the sender on missing ACKs; let transfer continue and
                    // rely on explicit complete/diagnostics for final reconciliation.
                    break;
                }
            }

            // Reached only after three timeouts; the normal exits return earlier without a status
            // message.
            ReportStatus("Clipboard sync: ACK delayed, continuing transfer...");
        }

        /// <summary>
        /// Waits until the acked index reaches the final chunk index, with the same 10 s × 3
        /// timeout rule. An index of -1, from a zero-length item, returns immediately.
        /// </summary>
        private async Task WaitForFinalAckAsync(string transferId, string itemId, int finalChunkIndex)
        {
            if (finalChunkIndex < 0)
            {
                return;
            }

            var timeoutStreak = 0;

            while (true)
            {
                TaskCompletionSource<int>? waiter;
                lock (_ackLock)
                {
                    if (_outgoingAckState is null ||
                        !string.Equals(_outgoingAckState.TransferId, transferId, StringComparison.Ordinal) ||
                        !string.Equals(_outgoingAckState.ItemId, itemId, StringComparison.Ordinal))
                        return;

                    if (_outgoingAckState.AckedChunkIndex >= finalChunkIndex)
                        return;

                    waiter = _outgoingAckState.Waiter;
                    if (waiter is null || waiter.Task.IsCompleted)
                    {
                        waiter = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                        _outgoingAckState.Waiter = waiter;
                    }
                }

                var completed = await Task.WhenAny(waiter.Task, Task.Delay(10000));
                if (ReferenceEquals(completed, waiter.Task))
                {
                    timeoutStreak = 0;
                    continue;
                }

                timeoutStreak++;
                ReportStatus("Clipboard sync: waiting for final ACK...");
                if (timeoutStreak >= 3)
                {
                    // Don't stall indefinitely on final ACK. Continue and let session_complete/paste_ready validate.
                    break;
                }
            }

            ReportStatus("Clipboard sync: final ACK delayed, finalizing transfer...");
        }

        /// <summary>
        /// Starts with no item id, so ACKs are ignored until SetOutgoingAckItem names the first
        /// item.
        /// </summary>
        private void SetupOutgoingAckState(string transferId, long totalBytes, int itemsCount)
        {
            lock (_ackLock)
            {
                _outgoingAckState = new OutgoingAckState
                {
                    TransferId = transferId,
                    ItemId = string.Empty,
                    AckedChunkIndex = -1,
                    LastReportedAckedChunkIndex = -1,
                    TotalBytes = Math.Max(0L, totalBytes),
                    ItemsCount = Math.Max(0, itemsCount)
                };
            }
        }

        /// <summary>
        /// Resetting both indices to -1 and dropping the waiter keeps ACKs and completed waiters
        /// from the previous item from affecting this one.
        /// </summary>
        private void SetOutgoingAckItem(string transferId, string itemId, long itemLength)
        {
            lock (_ackLock)
            {
                if (_outgoingAckState is null || !string.Equals(_outgoingAckState.TransferId, transferId, StringComparison.Ordinal))
                    return;
                _outgoingAckState.ItemId = itemId;
                _outgoingAckState.AckedChunkIndex = -1;
                _outgoingAckState.LastReportedAckedChunkIndex = -1;
                _outgoingAckState.CurrentItemLength = Math.Max(0L, itemLength);
                _outgoingAckState.Waiter = null;
            }
        }

        /// <summary>
        /// For items of 3 MiB and then 5 MiB, the base becomes 3 MiB after the first, and ACKs for
        /// the second add to it.
        /// </summary>
        private void AdvanceAckBaseAfterCurrentItem(string transferId, long itemLength)
        {
            lock (_ackLock)
            {
                if (_outgoingAckState is null || !string.Equals(_outgoingAckState.TransferId, transferId, StringComparison.Ordinal))
                    return;
                _outgoingAckState.BytesAckedBeforeCurrentItem += Math.Max(0L, itemLength);
                _outgoingAckState.CurrentItemLength = 0;
                _outgoingAckState.AckedChunkIndex = -1;
                _outgoingAckState.LastReportedAckedChunkIndex = -1;
                _outgoingAckState.Waiter = null;
            }
        }

        private void ClearOutgoingAckState()
        {
            lock (_ackLock)
            {
                _outgoingAckState = null;
            }
        }

        /// <summary>
        /// Iterative depth-first walk with an explicit stack. Files of a directory are yielded
        /// before its subdirectories are queued. Directories that cannot be listed are skipped, and
        /// so are reparse points such as junctions and symbolic links, so the walk cannot loop or
        /// leave the tree.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafe(string rootDirectory)
        {
            var stack = new Stack<string>();
            stack.Push(rootDirectory);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(current, "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var file in files)
                {
                    yield return file;
                }

                IEnumerable<string> subDirs;
                try
                {
                    subDirs = Directory.EnumerateDirectories(current, "*", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var sub in subDirs)
                {
                    try
                    {
                        var attrs = File.GetAttributes(sub);
                        if ((attrs & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    stack.Push(sub);
                }
            }
        }

        /// <summary>
        /// Produces entries such as "F|path|length|ticks;" and "D|path|ticks;", with paths sorted
        /// case-insensitively, so the clipboard's order does not matter. Paths that vanished or
        /// failed to read are left out, and an empty selection gives an empty string.
        /// </summary>
        private static string ComputeClipboardSignature(IEnumerable<string> filePaths)
        {
            var sb = new StringBuilder();
            foreach (var path in filePaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var info = new FileInfo(path);
                        sb.Append("F|")
                          .Append(path)
                          .Append('|')
                          .Append(info.Length)
                          .Append('|')
                          .Append(info.LastWriteTimeUtc.Ticks)
                          .Append(';');
                        continue;
                    }

                    if (Directory.Exists(path))
                    {
                        var info = new DirectoryInfo(path);
                        sb.Append("D|")
                          .Append(path)
                          .Append('|')
                          .Append(info.LastWriteTimeUtc.Ticks)
                          .Append(';');
                    }
                }
                catch
                {
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 64 uppercase hex characters of the SHA-256 of the UTF-8 text. The same text always gives
        /// the same signature on both peers.
        /// </summary>
        private static string ComputeTextSignature(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var data = SHA256.HashData(bytes);
            return Convert.ToHexString(data);
        }

        private static string GetItemName(string path)
        {
            if (File.Exists(path))
            {
                return Path.GetFileName(path) ?? "file";
            }

            if (Directory.Exists(path))
            {
                // Trailing separators are trimmed first, so a directory given as "…\dir\" is named
                // "dir" and not an empty string.
                return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "folder";
            }

            return "item";
        }

        /// <summary>
        /// Tries the bare name first, then "_1", "_2" and so on, and records whichever is returned
        /// in usedNames. A blank name becomes "item".
        /// </summary>
        private static string MakeUniqueName(string desiredName, HashSet<string> usedNames)
        {
            var baseName = string.IsNullOrWhiteSpace(desiredName) ? "item" : desiredName;
            if (usedNames.Add(baseName))
            {
                return baseName;
            }

            int i = 1;
            while (true)
            {
                var candidate = $"{baseName}_{i}";
                if (usedNames.Add(candidate))
                {
                    return candidate;
                }

                i++;
            }
        }

        // A transfer's or offer's own folder: inside the clipboard folder, never that folder itself.
        private static string? GetClipboardTransferRoot(string id)
        {
            var clipboardRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "HMWMC", "Clipboard"));
            var root = GetSafeExtractPath(clipboardRoot, id);
            // An id that resolves to the clipboard folder itself, such as ".", is rejected here;
            // ids escaping the folder already get null from GetSafeExtractPath.
            return string.Equals(root, clipboardRoot, StringComparison.OrdinalIgnoreCase) ? null : root;
        }

        /// <summary>
        /// Converts '/' to the platform separator, strips leading separators so "/x" is treated as
        /// relative, and resolves ".." through GetFullPath. Only the root itself or paths under
        /// root plus a separator are accepted. For example, root C:\T\id with "../x" resolves to
        /// C:\T\x and returns null; so does a sibling such as C:\T\idX.
        /// </summary>
        private static string? GetSafeExtractPath(string root, string relativePath)
        {
            var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var combined = Path.GetFullPath(Path.Combine(root, normalized));
            var rootFull = Path.GetFullPath(root);
            var rootPrefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(combined, rootFull, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return combined;
        }

        private void ReportStatus(string message)
        {
            if (_statusSink is null)
            {
                return;
            }

            // Posted to the dispatcher, so it can be called from any thread, including the native
            // server's.
            _dispatcher.BeginInvoke(() => _statusSink(message), DispatcherPriority.Background);
        }

        private static void TraceDiag(string message)
        {
        }

        /// <summary>
        /// Counts every file under the root, recursively. A file that cannot be read is skipped,
        /// and a failed enumeration returns the partial total so far.
        /// </summary>
        private static long ComputeDirectorySizeSafe(string root)
        {
            long total = 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        total += fi.Length;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return total;
        }

        private void ReportProgress(ClipboardTransferProgress progress)
        {
            if (OnProgressChanged is null)
            {
                return;
            }

            // The event is checked again inside the posted call, so a handler removed in the
            // meantime is not invoked.
            _dispatcher.BeginInvoke(() => OnProgressChanged?.Invoke(progress), DispatcherPriority.Background);
        }

        /// <summary>
        /// Stops both timers and unhooks them, closes the loopback listener and disposes the send
        /// semaphore.
        /// </summary>
        public void Dispose()
        {
            _pollTimer.Stop();
            _pollTimer.Tick -= OnPollClipboard;
            _oneShotCleanupTimer.Stop();
            _oneShotCleanupTimer.Tick -= OnOneShotCleanupTick;
            _nativeServer?.Dispose();
            _sendSemaphore.Dispose();
        }

        private sealed class FileEntry
        {
            public string ItemId { get; init; } = string.Empty;
            public string AbsolutePath { get; init; } = string.Empty;
            public string RelativePath { get; init; } = string.Empty;
            public long Length { get; init; }
            public long LastWriteUtcTicks { get; init; }
        }

        /// <summary>
        /// TopLevelEntries holds files and directories in selection order. TopLevelFiles and
        /// TopLevelDirectories split the same names for offers, and Directories lists every folder
        /// the receiver must create.
        /// </summary>
        private sealed class OutgoingPlan
        {
            public string[] TopLevelEntries { get; init; } = Array.Empty<string>();
            public string[] TopLevelFiles { get; init; } = Array.Empty<string>();
            public string[] TopLevelDirectories { get; init; } = Array.Empty<string>();
            public string[] Directories { get; init; } = Array.Empty<string>();
            public List<FileEntry> Files { get; init; } = new();
            public long TotalBytes { get; init; }
        }

        /// <summary>
        /// Tracks one outgoing item at a time. An index of -1 means nothing acked yet, and Waiter
        /// is swapped for a new one whenever a wait finds it missing or already completed.
        /// </summary>
        private sealed class OutgoingAckState
        {
            public string TransferId { get; init; } = string.Empty;
            public string ItemId { get; set; } = string.Empty;
            public int AckedChunkIndex { get; set; } = -1;
            public int LastReportedAckedChunkIndex { get; set; } = -1;
            public long CurrentItemLength { get; set; }
            public long BytesAckedBeforeCurrentItem { get; set; }
            public long TotalBytes { get; set; }
            public int ItemsCount { get; set; }
            public TaskCompletionSource<int>? Waiter { get; set; }
        }

        /// <summary>
        /// NextExpectedChunk drives the ordered signaling path; ChunksReceived counts native
        /// chunks, which can arrive in any order.
        /// </summary>
        private sealed class IncomingFile
        {
            public string ItemId { get; init; } = string.Empty;
            public string RelativePath { get; init; } = string.Empty;
            public int TotalChunks { get; init; }
            public int NextExpectedChunk { get; set; }
            public int ChunksReceived { get; set; }
            public long LastWriteUtcTicks { get; init; }
            public FileStream? Stream { get; set; }
        }

        private sealed class IncomingSession
        {
            public string TransferId { get; init; } = string.Empty;
            public string RootPath { get; init; } = string.Empty;
            public string[] TopLevelEntries { get; init; } = Array.Empty<string>();
            public long TotalBytes { get; init; }
            public int TotalFiles { get; init; }
            public long BytesReceived { get; set; }
            public int FilesCompleted { get; set; }
            /// <summary>
            /// MinValue makes the first chunk of a session always report progress.
            /// </summary>
            public DateTimeOffset LastProgressAt { get; set; } = DateTimeOffset.MinValue;
            public Dictionary<string, IncomingFile> Files { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Loopback HTTP endpoint on 127.0.0.1. GET /chunk serves byte ranges of the current sender
        /// plan, and POST /chunk accepts chunks into incoming sessions. Every non-OPTIONS request
        /// must carry the per-instance token in the query string or the X-Token header.
        /// </summary>
        private sealed class NativeTransferServer : IDisposable
        {
            private readonly HttpListener _listener;
            private readonly PeerFileTransferService _service;

            public int Port { get; }
            public string Token { get; }

            /// <summary>
            /// Swapped as one reference, so a request reads either a whole plan or null.
            /// </summary>
            private volatile OutgoingPlan? _plan;
            private string _planTransferId = string.Empty;
            private long _bytesServed;
            private long _bytesServedReported;

            public NativeTransferServer(PeerFileTransferService service)
            {
                _service = service;
                Token = Guid.NewGuid().ToString("N");
                Port = GetFreePort();
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Start();
                // The accept loop starts here and runs until the listener is stopped.
                _ = ListenAsync();
            }

            public void SetSenderPlan(OutgoingPlan plan, string transferId)
            {
                // The counters are reset before the new plan is published, so served-byte progress
                // for this transfer starts at 0.
                Interlocked.Exchange(ref _bytesServed, 0);
                Interlocked.Exchange(ref _bytesServedReported, 0);
                _planTransferId = transferId;
                _plan = plan;
            }

            public void ClearSenderPlan()
            {
                _plan = null;
                _planTransferId = string.Empty;
            }

            /// <summary>
            /// Binding port 0 makes the OS assign a free port. The port is read from the endpoint
            /// and then released for HttpListener to bind.
            /// </summary>
            private static int GetFreePort()
            {
                using var tmp = new TcpListener(IPAddress.Loopback, 0);
                tmp.Start();
                var port = ((IPEndPoint)tmp.LocalEndpoint).Port;
                tmp.Stop();
                return port;
            }

            private async Task ListenAsync()
            {
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                // Requests are not awaited here, so they are handled concurrently.
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { break; }
                    _ = HandleRequestAsync(ctx);
                }
            }

            private static void AddCorsHeaders(HttpListenerResponse resp)
            {
                resp.Headers["Access-Control-Allow-Origin"] = "*";
            }

            private async Task HandleRequestAsync(HttpListenerContext ctx)
            {
                try
                {
                    // CORS preflight is answered without checking the token, since the preflight
                    // request carries none of the custom headers it announces.
                    if (ctx.Request.HttpMethod == "OPTIONS")
                    {
                        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                        ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                        ctx.Response.Headers["Access-Control-Allow-Headers"] = "X-TransferId, X-ItemId, X-ChunkIndex, X-ByteOffset, X-Token, Content-Type";
                        ctx.Response.Headers["Access-Control-Max-Age"] = "86400";
                        ctx.Response.StatusCode = 204;
                        ctx.Response.Close();
                        return;
                    }

                    // The query-string token takes precedence over the header.
                    var token = ctx.Request.QueryString["token"]
                                ?? ctx.Request.Headers["X-Token"]
                                ?? string.Empty;
                    if (!string.Equals(token, Token, StringComparison.Ordinal))
                    {
                        AddCorsHeaders(ctx.Response);
                        ctx.Response.StatusCode = 403;
                        ctx.Response.Close();
                        return;
                    }

                    var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
                    // Only GET and POST on /chunk are routed; everything else gets 404.
                    if (ctx.Request.HttpMethod == "GET" && path == "/chunk")
                        await ServeChunkAsync(ctx);
                    else if (ctx.Request.HttpMethod == "POST" && path == "/chunk")
                        await ReceiveChunkAsync(ctx);
                    else
                    {
                        AddCorsHeaders(ctx.Response);
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                    }
                }
                catch (Exception)
                {
                    try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                }
            }

            /// <summary>
            /// Serves one chunk of a planned file, identified by transferId, itemId and index query
            /// values. Wrong ids get 404, an index past the end of the file gets 416, and read or
            /// write failures get 500.
            /// </summary>
            private async Task ServeChunkAsync(HttpListenerContext ctx)
            {
                var qs = ctx.Request.QueryString;
                var transferId = qs["transferId"] ?? string.Empty;
                var itemId = qs["itemId"] ?? string.Empty;
                if (!int.TryParse(qs["index"], out var ci) ||
                    string.IsNullOrEmpty(transferId) || string.IsNullOrEmpty(itemId))
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    return;
                }

                var plan = _plan;
                if (plan is null || !string.Equals(transferId, _planTransferId, StringComparison.Ordinal))
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }

                var fileEntry = plan.Files.FirstOrDefault(f => string.Equals(f.ItemId, itemId, StringComparison.Ordinal));
                if (fileEntry is null)
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }

                // For a 600 KiB file (614400 bytes), index 2 starts at 524288 and is 90112 bytes
                // long; index 3 gives a negative length and 416.
                var expectedOffset = (long)ci * ChunkSize;
                var length = (int)Math.Min(ChunkSize, fileEntry.Length - expectedOffset);
                if (length <= 0)
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 416;
                    ctx.Response.Close();
                    return;
                }

                try
                {
                    await using var fs = new FileStream(
                        fileEntry.AbsolutePath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete,
                        bufferSize: 64 * 1024,
                        options: FileOptions.Asynchronous | FileOptions.SequentialScan);

                    fs.Seek(expectedOffset, SeekOrigin.Begin);
                    var buffer = new byte[length];
                    int read = 0;
                    // Keeps reading until the chunk is full or the file ends early. A shrunk file
                    // yields a shorter body, and Content-Length states the actual count.
                    while (read < length)
                    {
                        var n = await fs.ReadAsync(buffer.AsMemory(read, length - read));
                        if (n <= 0) break;
                        read += n;
                    }

                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = read;
                    ctx.Response.StatusCode = 200;
                    AddCorsHeaders(ctx.Response);
                    await ctx.Response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                    ctx.Response.Close();

                    // Progress is pushed after each 1 MiB served since the last report, or once
                    // the cumulative count reaches the plan total.
                    var cumulative = Interlocked.Add(ref _bytesServed, read);
                    var lastReported = Interlocked.Read(ref _bytesServedReported);
                    if (cumulative - lastReported >= 1024 * 1024 || cumulative >= plan.TotalBytes)
                    {
                        Interlocked.Exchange(ref _bytesServedReported, cumulative);
                        _service.OnNativeChunkServed(transferId, cumulative, plan.TotalBytes, plan.TopLevelEntries.Length);
                    }
                }
                catch (Exception)
                {
                    try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                }
            }

            /// <summary>
            /// Stores one chunk POSTed by the script. The transfer id, item id and chunk index come
            /// from headers; the body is read fully into memory and written at its offset while the
            /// session lock is not held.
            /// </summary>
            private async Task ReceiveChunkAsync(HttpListenerContext ctx)
            {
                var tid = ctx.Request.Headers["X-TransferId"] ?? string.Empty;
                var iid = ctx.Request.Headers["X-ItemId"] ?? string.Empty;
                if (!int.TryParse(ctx.Request.Headers["X-ChunkIndex"], out var ci) ||
                    string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(iid))
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    return;
                }

                // Buffer the full request body, then write it at its offset
                // via RandomAccess.WriteAsync.
                byte[] data;
                try
                {
                    var contentLen = ctx.Request.ContentLength64;
                    // The initial buffer is sized from Content-Length, capped at 8 MiB, or 64 KiB
                    // when the length is unknown.
                    using var ms = new MemoryStream(contentLen > 0 ? (int)Math.Min(contentLen, 8 * 1024 * 1024) : 65536);
                    await ctx.Request.InputStream.CopyToAsync(ms);
                    data = ms.ToArray();
                }
                catch
                {
                    AddCorsHeaders(ctx.Response);
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    return;
                }

                long fileOffset = long.TryParse(ctx.Request.Headers["X-ByteOffset"], out var chunkOffset)
                    ? chunkOffset
                    : (long)ci * 65536;

                // Counting and the lookup happen under the session lock; a null job means unknown
                // transfer or item and produces 404.
                var writeJob = _service.PrepareNativeChunkWrite(tid, iid, ci, fileOffset, data);
                var statusCode = 404;

                if (writeJob is { } job)
                {
                    try
                    {
                        // Positional writes on the shared handle let concurrent requests fill
                        // different parts of the same file.
                        await RandomAccess.WriteAsync(job.Handle, data.AsMemory(), job.FileOffset);
                        statusCode = 200;
                    }
                    catch (Exception ex)
                    {
                        _service.ReportStatus("Native chunk write error: " + ex.Message);
                        lock (_service._incomingLock)
                        {
                            if (_service._incoming.TryGetValue(tid, out var session))
                            {
                                // Undoes the byte count added in PrepareNativeChunkWrite, so the
                                // completion check does not credit a failed chunk.
                                session.BytesReceived -= data.LongLength;
                            }
                        }
                        statusCode = 500;
                    }

                    // Marshal progress report back to UI thread.
                    _service.ReportNativeChunkProgress(job.Tid, job.ProgressSnapshot);
                }

                AddCorsHeaders(ctx.Response);
                ctx.Response.StatusCode = statusCode;
                ctx.Response.Close();
            }

            /// <summary>
            /// Stopping the listener makes the pending GetContextAsync throw, which ends
            /// ListenAsync.
            /// </summary>
            public void Dispose()
            {
                try { _listener.Stop(); } catch { }
                try { _listener.Close(); } catch { }
            }
        }

        // Describes a file write to be done asynchronously outside the incoming-session lock.
        internal readonly struct NativeChunkWriteJob
        {
            public Microsoft.Win32.SafeHandles.SafeFileHandle Handle { get; init; }
            public long FileOffset { get; init; }
            /// <summary>
            /// Carried so progress can be reported after the write without looking the session up
            /// again.
            /// </summary>
            public string Tid { get; init; }
            public ClipboardTransferProgress? ProgressSnapshot { get; init; }
        }
    }
}
