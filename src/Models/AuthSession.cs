/*
 * Carries an access token, tenant and user name, each set only at initialization and empty by
 * default.
 */
namespace brarilia.B2bDesktopConnector.Models;

public sealed class AuthSession
{
    public string AccessToken { get; init; } = string.Empty;
    public string Tenant { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
}
