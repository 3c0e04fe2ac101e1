/*
 * Drives the Viewer side. Connect sends join_session with the typed session ID and PIN.
 * session_joined records the ID and moves the state to Connected, which starts clipboard sync in
 * the base class. An error reply returns the state to Idle and shows the server's message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HMWMC.Remote.App.Models;
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Enums;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.ViewModels;

public partial class ViewerViewModel : SessionViewModelBase
{
    [ObservableProperty]
    private string sessionIdInput = string.Empty;

    [ObservableProperty]
    private string pinInput = string.Empty;

    [ObservableProperty]
    private string? currentSessionId;

    public ViewerViewModel(SignalingService signalingService, SessionStateMachine stateMachine, AppSettings settings)
        : base(AppRole.Viewer, signalingService, stateMachine, settings)
    {
    }

    [RelayCommand]
    private Task Connect() => RequestSessionAsync(
        SignalingMessage.Create("join_session", SessionIdInput, new SessionInfoDto { SessionId = SessionIdInput, Pin = PinInput }),
        "Joining the session...",
        "Connect");

    protected override void OnStateChanged(SessionState oldState, SessionState newState)
    {
        base.OnStateChanged(oldState, newState);
        if (newState == SessionState.Idle)
            CurrentSessionId = null;
    }

    protected override void HandleSessionMessage(SignalingMessage message)
    {
        switch (message.Type)
        {
            case "session_joined":
                // Taken from the message envelope, not from a payload.
                CurrentSessionId = message.SessionId;
                _stateMachine.TransitionTo(SessionState.Connected);
                StatusText = "Connected. Clipboards are in sync.";
                break;
            case "error":
                // Going to Idle first matters, because the base class clears StatusText on Idle;
                // setting the message afterwards keeps it visible. From Connected, this step also
                // stops clipboard sync.
                _stateMachine.TransitionTo(SessionState.Idle);
                StatusText = message.GetPayload<ErrorDto>()?.Message ?? "The signaling server refused the request.";
                break;
        }
    }
}
