/*
 * Tracks this computer's role and session stage, raising an event only when one of them actually
 * changes. The view models react to the state events and check the role to decide which messages
 * belong to them.
 */
using HMWMC.Remote.Shared.Enums;

namespace HMWMC.Remote.App.Services;

/// <summary>The role this computer plays and where its session stands.</summary>
public sealed class SessionStateMachine
{
    public AppRole CurrentRole { get; private set; }
    public SessionState CurrentState { get; private set; }

    public event Action<SessionState, SessionState>? OnStateChanged;
    public event Action<AppRole>? OnRoleChanged;

    public void SetRole(AppRole role)
    {
        if (role == CurrentRole)
            return;

        CurrentRole = role;
        OnRoleChanged?.Invoke(role);
    }

    public void TransitionTo(SessionState state)
    {
        // Setting the same state again raises nothing, so handlers such as starting clipboard sync
        // run once per change.
        if (state == CurrentState)
            return;

        var oldState = CurrentState;
        CurrentState = state;
        OnStateChanged?.Invoke(oldState, state);
    }

    public void Reset()
    {
        // State goes to Idle before the role is cleared, so state handlers still see the old role
        // while they tidy up.
        TransitionTo(SessionState.Idle);
        SetRole(AppRole.None);
    }
}
