/*
 * Holds the desktop connector settings as settable properties with built-in defaults. The
 * properties fall into four groups: environment selection, sign-in and browser, the B2B portal,
 * and the local connector API and its runtime.
 */
namespace brarilia.B2bDesktopConnector.Configuration;

public class BrariLiaDesktopOptions
{
    public string DeploymentType { get; set; } = "Test";
    public string DefaultTestEnvironmentKey { get; set; } = "localhost";
    public string FixedEnvironmentKey { get; set; } = "production";
    /// <summary>
    /// Starts as an empty list, so no environments exist unless some are assigned.
    /// </summary>
    public List<BrariLiaEnvironmentOption> Environments { get; set; } = [];

    public string ClientId { get; set; } = "YOUR_CLIENT_ID";
    public string Scope { get; set; } = "offline_access brarilia";
    public string? ChromePath { get; set; }
    public string? EdgePath { get; set; }

    public string B2bLoginUrl { get; set; } = "https://www.b2b-portal.example/Portal/Login.aspx";
    /// <summary>
    /// Given in whole seconds, so the default of 300 is five minutes.
    /// </summary>
    public int ConnectTimeoutSeconds { get; set; } = 300;
    public int BrowserDebugPort { get; set; } = 9222;

    public string ConnectorApiHost { get; set; } = "127.0.0.1";
    public int ConnectorApiPort { get; set; } = 18765;
    public string ConnectorApiKey { get; set; } = "YOUR_CONNECTOR_API_KEY";
    public string ConnectorPythonExecutablePath { get; set; } = "python-runtime/python.exe";
    public string ConnectorBundleDirectory { get; set; } = "connector-bundle";
    public string ConnectorLogLevel { get; set; } = "INFO";
    public string ConnectorHttpImpersonate { get; set; } = "chrome";
}
