namespace HMWMC.Remote.Shared.DTOs;

/// <summary>Payload of session_created (from the server) and join_session (from the viewer).</summary>
public sealed class SessionInfoDto
{
    /// <summary>
    /// A payload that omits this field leaves it empty rather than null.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
}

/// <summary>Payload of error: why the server refused the request.</summary>
public sealed class ErrorDto
{
    public string Message { get; set; } = string.Empty;
}
