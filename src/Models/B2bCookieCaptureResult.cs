/*
 * Holds the init-only outcome of a cookie capture: a success flag, a message, a cookie dictionary
 * and identifying strings. The strings and the dictionary all start empty.
 */
namespace brarilia.B2bDesktopConnector.Models;

public sealed class B2bCookieCaptureResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public Dictionary<string, string> Cookies { get; init; } = new();
    public string ContextId { get; init; } = string.Empty;
    public string CodUsuario { get; init; } = string.Empty;
    public string UserAgent { get; init; } = string.Empty;
    public string FinalUrl { get; init; } = string.Empty;
}
