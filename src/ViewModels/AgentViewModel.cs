/*
 * Drives the Agent side. Start asks the server for a new session, and the session_created reply
 * fills in the ID and PIN and moves the state to waiting. viewer_joined then moves it to
 * Connected, where the base class starts clipboard sync. A return to Idle clears the ID and PIN.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HMWMC.Remote.App.Models;
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Enums;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.ViewModels;

public partial class AgentViewModel : SessionViewModelBase
{
    [ObservableProperty]
    private string sessionId = string.Empty;

    [ObservableProperty]
    private string pin = string.Empty;

    public AgentViewModel(SignalingService signalingService, SessionStateMachine stateMachine, AppSettings settings)
        : base(AppRole.Agent, signalingService, stateMachine, settings)
    {
    }

    /// <summary>Connects if needed and asks the server for a session; does nothing while one exists.</summary>
    public Task EnsureSessionCreatedAsync() =>
        RequestSessionAsync(SignalingMessage.Create("create_session", null), "Connecting to the signaling server...", "Start");

    [RelayCommand]
    private Task Start() => EnsureSessionCreatedAsync();

    protected override void OnStateChanged(SessionState oldState, SessionState newState)
    {
        // The base class handles clipboard sync and clears the status text; only the session
        // fields here belong to this class.
        base.OnStateChanged(oldState, newState);
        if (newState == SessionState.Idle)
        {
            SessionId = string.Empty;
            Pin = string.Empty;
        }
    }

    protected override void HandleSessionMessage(SignalingMessage message)
    {
        switch (message.Type)
        {
            // Matches only when the payload is an object that deserializes; a session_created
            // without one is ignored, and the state stays Connecting.
            case "session_created" when message.GetPayload<SessionInfoDto>() is { } session:
                SessionId = session.SessionId;
                Pin = session.Pin;
                // WaitingForViewer is not Connected, so clipboard sync does not start yet.
                _stateMachine.TransitionTo(SessionState.WaitingForViewer);
                StatusText = "Waiting for the viewer. Give them the session ID and PIN.";
                break;
            case "viewer_joined":
                _stateMachine.TransitionTo(SessionState.Connected);
                StatusText = "Viewer connected. Clipboards are in sync.";
                break;
        }
    }
}
