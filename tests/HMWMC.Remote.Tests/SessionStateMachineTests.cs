/*
 * Checks the events of SessionStateMachine. The first test expects a fresh machine to start at
 * Idle and each event to fire only when its value really changes, carrying old and new state in
 * order. The second expects Reset to bring back role None and state Idle, raising each event
 * exactly once.
 */
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.Enums;
using Xunit;

namespace HMWMC.Remote.Tests;

public class SessionStateMachineTests
{
    [Fact]
    public void EventsAreRaisedOnAChangeOnly()
    {
        var machine = new SessionStateMachine();
        var states = new List<(SessionState Old, SessionState New)>();
        var roles = new List<AppRole>();
        machine.OnStateChanged += (oldState, newState) => states.Add((oldState, newState));
        machine.OnRoleChanged += roles.Add;

        machine.SetRole(AppRole.Agent);
        // The second SetRole and the repeated TransitionTo carry the value already held, so the
        // lists below expect one role and two state changes, not two and three.
        machine.SetRole(AppRole.Agent);
        machine.TransitionTo(SessionState.Connecting);
        machine.TransitionTo(SessionState.Connecting);
        machine.TransitionTo(SessionState.WaitingForViewer);

        Assert.Equal([AppRole.Agent], roles);
        Assert.Equal([(SessionState.Idle, SessionState.Connecting), (SessionState.Connecting, SessionState.WaitingForViewer)], states);
    }

    [Fact]
    public void ResetReturnsToNoRoleAndIdle()
    {
        var machine = new SessionStateMachine();
        machine.SetRole(AppRole.Viewer);
        machine.TransitionTo(SessionState.Connected);
        var states = new List<SessionState>();
        var roles = new List<AppRole>();
        // The handlers are attached only after the setup calls, so the lists record what Reset
        // alone raises.
        machine.OnStateChanged += (_, newState) => states.Add(newState);
        machine.OnRoleChanged += roles.Add;

        machine.Reset();

        Assert.Equal(AppRole.None, machine.CurrentRole);
        Assert.Equal(SessionState.Idle, machine.CurrentState);
        Assert.Equal([SessionState.Idle], states);
        Assert.Equal([AppRole.None], roles);
    }
}
