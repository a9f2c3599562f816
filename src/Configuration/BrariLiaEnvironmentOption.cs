namespace brarilia.B2bDesktopConnector.Configuration;

public sealed class BrariLiaEnvironmentOption
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string AuthServerUrl { get; set; } = string.Empty;
}
