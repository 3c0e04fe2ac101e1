/*
 * Which side of a session this computer plays; SessionStateMachine.Reset returns it to None.
 */
namespace HMWMC.Remote.Shared.Enums;

public enum AppRole
{
    None,
    Agent,
    Viewer
}
