using System.Runtime.InteropServices;
using System.Security.Principal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HMWMC.Remote.App.Models;
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.Enums;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly SessionStateMachine _stateMachine;
    private readonly SignalingService _signalingService;

    public AgentViewModel AgentVm { get; }
    public ViewerViewModel ViewerVm { get; }

    [ObservableProperty]
    private AppRole currentRole;

    [ObservableProperty]
    private SessionState currentState;

    [ObservableProperty]
    private object? currentView;

    public AppSettings Settings => _settings;

    public MainViewModel(AppSettings settings)
    {
        _settings = settings;

        _stateMachine = new SessionStateMachine();
        _signalingService = new SignalingService();

        AgentVm = new AgentViewModel(_signalingService, _stateMachine, _settings);
        ViewerVm = new ViewerViewModel(_signalingService, _stateMachine, _settings);

        // Listen for state changes - update MainViewModel properties
        _stateMachine.OnStateChanged += (oldState, newState) =>
        {
            // The state machine holds the state; these properties only mirror it for binding.
            CurrentState = newState;
        };

        _stateMachine.OnRoleChanged += (role) =>
        {
            CurrentRole = role;
        };

        // When session ends (user or other party), return to start screen
        AgentVm.OnSessionEnded += ReturnToStart;
        ViewerVm.OnSessionEnded += ReturnToStart;
    }

    [RelayCommand]
    private void SelectAgent()
    {
        _stateMachine.SetRole(AppRole.Agent);
        CurrentView = AgentVm;
        // Connect and create session in background so it's ready immediately
        _ = PreConnectAsync();
        _ = AgentVm.EnsureSessionCreatedAsync();
    }

    [RelayCommand]
    private void SelectViewer()
    {
        // Clear any stale inputs from a previous session
        ViewerVm.SessionIdInput = string.Empty;
        ViewerVm.PinInput = string.Empty;
        _stateMachine.SetRole(AppRole.Viewer);
        CurrentView = ViewerVm;
        // Pre-connect in background
        _ = PreConnectAsync();
    }

    private async Task PreConnectAsync()
    {
        try
        {
            // Avoids opening a second connection when a role is chosen while already connected.
            if (!_signalingService.IsConnected)
                await _signalingService.ConnectAsync(_settings.SignalingUrl);
        }
        catch
        {
            // Connection failed — will retry on user action (Start/Connect button)
        }
    }

    /// <summary>
    /// Send an explicit disconnect notification before the app closes.
    /// This is faster and more reliable than relying on TCP FIN detection.
    /// </summary>
    public async Task SendFinalDisconnectAsync()
    {
        // Only the active role's session is notified. With no session id or no open connection
        // there is nothing to send, so it returns quietly.
        var sessionId = CurrentRole == AppRole.Agent
            ? AgentVm.SessionId
            : ViewerVm.CurrentSessionId;

        if (string.IsNullOrEmpty(sessionId) || !_signalingService.IsConnected)
            return;

        try
        {
            await _signalingService.SendAsync(SignalingMessage.Create("disconnect", sessionId));
        }
        catch { /* best effort - window is closing anyway */ }
    }

    [RelayCommand]
    private void ReturnToStart()
    {
        App.HadSession = true;
        _stateMachine.Reset();
        _signalingService.DisconnectAsync();
        CurrentView = null;
        App.ShowDonationPromptOnce();
    }
}
