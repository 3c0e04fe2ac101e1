/*
 * Stages of a session, from Idle through Connecting and waiting for a viewer to Connected.
 */
namespace HMWMC.Remote.Shared.Enums;

public enum SessionState
{
    Idle,
    Connecting,
    WaitingForViewer,
    Connected
}
