using System.Diagnostics;
using System.Net.Sockets;
using brarilia.B2bDesktopConnector.Configuration;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Services;

/// <summary>
/// Starts the bundled local connector service (main.py of the connector bundle) when nothing
/// listens on its host and port, and ends on Dispose only the process that it started.
/// </summary>
public sealed class BundledPythonConnectorHost : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly BrariLiaDesktopOptions _options;
    private Process? _process;

    public BundledPythonConnectorHost(IOptions<BrariLiaDesktopOptions> options)
    {
        _options = options.Value;
    }

    public string ApiHost => _options.ConnectorApiHost;
    public int ApiPort => _options.ConnectorApiPort;
    public string ApiKey => _options.ConnectorApiKey;

    public async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        if (await IsListeningAsync(cancellationToken))
        {
            return;
        }

        // Relative paths are resolved against the program's folder, where the bundle ships.
        var bundleDirectory = Path.GetFullPath(_options.ConnectorBundleDirectory, AppContext.BaseDirectory);
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.GetFullPath(_options.ConnectorPythonExecutablePath, AppContext.BaseDirectory),
            WorkingDirectory = bundleDirectory,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(Path.Combine(bundleDirectory, "main.py"));
        startInfo.Environment["CONNECTOR_API_HOST"] = ApiHost;
        startInfo.Environment["CONNECTOR_API_PORT"] = ApiPort.ToString();
        startInfo.Environment["CONNECTOR_API_KEY"] = ApiKey;
        startInfo.Environment["CONNECTOR_LOG_LEVEL"] = _options.ConnectorLogLevel;
        startInfo.Environment["CONNECTOR_HTTP_IMPERSONATE"] = _options.ConnectorHttpImpersonate;

        // A process of ours that is still up but no longer listens is ended before the new start.
        Dispose();
        _process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Não foi possível iniciar o conector local.");

        var startedAt = DateTime.UtcNow;
        while (!await IsListeningAsync(cancellationToken))
        {
            if (_process.HasExited)
            {
                throw new InvalidOperationException(
                    $"O conector local encerrou antes de responder (código {_process.ExitCode}).");
            }

            if (DateTime.UtcNow - startedAt > StartTimeout)
            {
                throw new TimeoutException(
                    $"O conector local não respondeu em {ApiHost}:{ApiPort} após {StartTimeout.TotalSeconds}s.");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
        }
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }

        _process?.Dispose();
        _process = null;
    }

    private async Task<bool> IsListeningAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(ApiHost, ApiPort, cancellationToken);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
