using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using HMWMC.Remote.App.Models;
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.Enums;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.ViewModels;

/// <summary>
/// What the Agent and Viewer screens share: the signaling messages of their role,
/// the end of the session, and the clipboard sync while the session is connected.
/// </summary>
public abstract partial class SessionViewModelBase : ObservableObject
{
    private readonly AppRole _role;
    private readonly PeerFileTransferService _fileTransfer;

    protected readonly SignalingService _signalingService;
    protected readonly SessionStateMachine _stateMachine;
    protected readonly AppSettings _settings;

    [ObservableProperty]
    private string statusText = string.Empty;

    public event Action? OnSessionEnded;

    protected SessionViewModelBase(AppRole role, SignalingService signalingService, SessionStateMachine stateMachine, AppSettings settings)
    {
        _role = role;
        _signalingService = signalingService;
        _stateMachine = stateMachine;
        _settings = settings;

        _fileTransfer = new PeerFileTransferService(
            message => _ = SendAsync(message),
            () => IsActive && _stateMachine.CurrentState == SessionState.Connected,
            status => StatusText = status);
        _fileTransfer.OnProgressChanged += progress => StatusText = progress.Summary;

        _stateMachine.OnStateChanged += OnStateChanged;
        // Messages arrive on the receive thread; the UI thread takes them in their order.
        _signalingService.OnMessageReceived += json =>
            Application.Current?.Dispatcher.BeginInvoke(() => HandleMessage(json));
    }

    protected bool IsActive => _stateMachine.CurrentRole == _role;

    public void StopClipboardSync() => _fileTransfer.Stop();

    /// <summary>Sends, after connecting where asked and needed; false where the server could not be reached.</summary>
    protected async Task<bool> SendAsync(SignalingMessage message, bool connectIfNeeded = false)
    {
        try
        {
            if (connectIfNeeded && !_signalingService.IsConnected)
                await _signalingService.ConnectAsync(_settings.SignalingUrl);
            await _signalingService.SendAsync(message);
            return true;
        }
        catch (Exception ex)
        {
            App.Log($"[Signaling] TX {message.Type} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>From Idle only: connects if needed and sends the request that opens or joins a session.</summary>
    protected async Task RequestSessionAsync(SignalingMessage request, string pendingText, string retryButton)
    {
        if (_stateMachine.CurrentState != SessionState.Idle)
            return;

        _stateMachine.TransitionTo(SessionState.Connecting);
        StatusText = pendingText;
        if (!await SendAsync(request, connectIfNeeded: true))
        {
            _stateMachine.TransitionTo(SessionState.Idle);
            StatusText = $"Could not reach the signaling server. Press {retryButton} to try again.";
        }
    }

    protected virtual void OnStateChanged(SessionState oldState, SessionState newState)
    {
        if (newState == SessionState.Connected && IsActive)
            _fileTransfer.Start();
        else if (oldState == SessionState.Connected)
            _fileTransfer.Stop();

        if (newState == SessionState.Idle)
            StatusText = string.Empty;
    }

    /// <summary>The session messages of this role: everything but disconnect and the clipboard's.</summary>
    protected abstract void HandleSessionMessage(SignalingMessage message);

    private void HandleMessage(string json)
    {
        if (!IsActive)
            return;

        var message = SignalingMessage.FromJson(json);
        if (message is null)
            return;

        if (message.Type.StartsWith("file_transfer_", StringComparison.Ordinal) || message.Type == "clipboard_text_sync")
            _fileTransfer.HandleIncomingBridgeMessage(json);
        else if (message.Type == "disconnect")
            OnSessionEnded?.Invoke();
        else
            HandleSessionMessage(message);
    }
}
