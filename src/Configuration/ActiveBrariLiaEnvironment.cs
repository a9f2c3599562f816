namespace brarilia.B2bDesktopConnector.Configuration;

public sealed class ActiveBrariLiaEnvironment
{
    public string Key { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string AuthServerUrl { get; init; } = string.Empty;
}
