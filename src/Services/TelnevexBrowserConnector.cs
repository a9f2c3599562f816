/*
 * Opens a local browser with its remote debugging port on loopback, waits for the user to sign in
 * to the partner portal, and then reads the portal's cookies and page details through the DevTools
 * protocol. ConnectAndCaptureAsync drives the flow. StartBrowser reuses a browser already
 * listening on the port or launches one with a dedicated profile. A two-second poll then lists
 * tabs over HTTP until one URL carries a post-login marker. For that tab, separate WebSocket
 * connections fetch cookies and evaluate the page HTML and user agent, and regexes pull the
 * context id and user code from the URL or the HTML. Running out of time yields a failure result
 * instead of an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using brarilia.B2bDesktopConnector.Configuration;
using brarilia.B2bDesktopConnector.Models;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Services;

public sealed class TelnevexBrowserConnector
{
    private const string Domain = "telnevex-parceiro.com.br";
    /// <summary>
    /// A tab counts as logged in when its URL contains any of these substrings, matched
    /// case-sensitively.
    /// </summary>
    private static readonly string[] LoginDoneMarkers = { "PortalTelnevex", "AceiteTransportador", "BoasVindas" };
    /// <summary>
    /// Tried only after the configured ChromePath and EdgePath, in this order.
    /// </summary>
    private static readonly string[] BrowserPaths =
    {
        @"C:\Program Files\Google\Chrome\Application\chrome.exe",
        @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
        @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe"
    };

    private readonly BrariLiaDesktopOptions _options;
    private readonly HttpClient _httpClient = new();

    public TelnevexBrowserConnector(IOptions<BrariLiaDesktopOptions> options)
    {
        _options = options.Value;
    }

    public async Task<B2bCookieCaptureResult> ConnectAndCaptureAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        StartBrowser(progress);

        var startedAt = DateTime.UtcNow;
        // Elapsed time is checked before each poll. A ConnectTimeoutSeconds of 60 allows at most
        // about thirty two-second polls, fewer once request time is added. A value of zero or less
        // skips the loop and returns the timeout result at once.
        while (DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(_options.ConnectTimeoutSeconds))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

            var tabs = await GetTabsAsync(cancellationToken);
            foreach (var tab in tabs)
            {
                // Tabs without a marker, including blank ones, are skipped and looked at again on
                // the next poll.
                if (string.IsNullOrWhiteSpace(tab.Url) || !LoginDoneMarkers.Any(marker => tab.Url.Contains(marker)))
                {
                    continue;
                }

                progress?.Report($"Login detectado em {tab.Url}");

                var cookies = await GetCookiesAsync(tab.WebSocketDebuggerUrl, cancellationToken);
                // An empty cookie set means the session is not yet usable, so the search moves on
                // to other tabs and later polls instead of returning.
                if (cookies.Count == 0)
                {
                    continue;
                }

                // The HTML only serves as a second source for the context id and user code when
                // the URL lacks them.
                var html = await EvaluateAsync(tab.WebSocketDebuggerUrl, "document.documentElement.outerHTML", cancellationToken);
                var userAgent = await EvaluateAsync(tab.WebSocketDebuggerUrl, "navigator.userAgent", cancellationToken);

                return new B2bCookieCaptureResult
                {
                    Success = true,
                    Message = "Cookies B2B capturados com sucesso.",
                    Cookies = cookies,
                    ContextId = ExtractContextId(tab.Url, html),
                    CodUsuario = ExtractCodUsuario(tab.Url, html),
                    UserAgent = userAgent,
                    FinalUrl = tab.Url
                };
            }

            progress?.Report("Aguardando login no navegador local...");
        }

        return new B2bCookieCaptureResult
        {
            Success = false,
            Message = $"Timeout aguardando login no B2B ({_options.ConnectTimeoutSeconds}s)."
        };
    }

    private void StartBrowser(IProgress<string>? progress)
    {
        // Reusing a listening browser keeps an existing login and avoids starting a second
        // instance on the same port and profile.
        if (IsDebugBrowserRunning())
        {
            progress?.Report("Navegador com porta de depuração já está disponível.");
            return;
        }

        // File.Exists returns false for null or blank configured paths, so they drop out, and the
        // first file that exists is used.
        var browserPath = new[] { _options.ChromePath, _options.EdgePath }.Concat(BrowserPaths).FirstOrDefault(File.Exists);
        if (string.IsNullOrWhiteSpace(browserPath))
        {
            throw new FileNotFoundException("Chrome ou Edge não encontrado nesta máquina.");
        }

        // A dedicated persistent profile keeps its cookies between runs, so a later connection may
        // already be logged in, and the debug session stays apart from the user's everyday
        // profile.
        var profilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "brarilia",
            "b2b-desktop-connector",
            "browser-profile");
        Directory.CreateDirectory(profilePath);

        // The process handle is not kept, so the browser keeps running after this method and after
        // the capture.
        var startInfo = new ProcessStartInfo
        {
            FileName = browserPath,
            UseShellExecute = true,
            Arguments =
                $"--remote-debugging-port={_options.BrowserDebugPort} " +
                "--remote-debugging-address=127.0.0.1 " +
                "--remote-allow-origins=* " +
                "--no-first-run " +
                "--no-default-browser-check " +
                $"--user-data-dir=\"{profilePath}\" " +
                $"\"{_options.B2bLoginUrl}\""
        };

        Process.Start(startInfo);
        progress?.Report("Navegador local aberto para login no B2B.");
    }

    private bool IsDebugBrowserRunning()
    {
        try
        {
            // This call blocks, and any failure, including a refused connection, is read as no
            // debug browser.
            using var response = _httpClient.GetAsync($"http://127.0.0.1:{_options.BrowserDebugPort}/json")
                .GetAwaiter()
                .GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<List<DebugTab>> GetTabsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The /json endpoint returns one entry per target with its URL and the WebSocket
            // address used for protocol commands; web JSON defaults match the camelCase names
            // case-insensitively.
            var tabs = await _httpClient.GetFromJsonAsync<List<DebugTab>>(
                $"http://127.0.0.1:{_options.BrowserDebugPort}/json",
                cancellationToken);

            // Other exceptions, such as malformed JSON or cancellation, propagate to the caller.
            return tabs ?? [];
        }
        catch (HttpRequestException)
        {
            // The browser is not listening yet, or was closed: no tabs this poll.
            return [];
        }
    }

    private static async Task<Dictionary<string, string>> GetCookiesAsync(string webSocketDebuggerUrl, CancellationToken cancellationToken)
    {
        // Asks for cookies of both the www host and the bare domain; the reply is recognised by id
        // 1.
        var payload = JsonSerializer.Serialize(new
        {
            id = 1,
            method = "Network.getCookies",
            @params = new
            {
                urls = new[] { $"https://www.{Domain}", $"https://{Domain}" }
            }
        });

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(webSocketDebuggerUrl), cancellationToken);
        await SendAsync(socket, payload, cancellationToken);

        // Protocol events can arrive on the same socket before the reply, so messages are read
        // until the one with id 1.
        while (socket.State == WebSocketState.Open)
        {
            var message = await ReceiveStringAsync(socket, cancellationToken);
            if (message.Length == 0)
            {
                break;
            }

            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // Messages without an id, such as protocol events, are skipped.
            if (!root.TryGetProperty("id", out var idElement) || idElement.GetInt32() != 1)
            {
                continue;
            }

            var cookies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cookie in root.GetProperty("result").GetProperty("cookies").EnumerateArray())
            {
                var domain = cookie.GetProperty("domain").GetString() ?? string.Empty;
                // The substring match keeps cookies for the domain and its subdomains, such as
                // www, and drops any other domain the browser returns.
                if (!domain.Contains(Domain, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A later cookie whose name matches an earlier one case-insensitively overwrites
                // it; a name set on both the bare and the www host keeps only the value listed
                // last.
                cookies[cookie.GetProperty("name").GetString() ?? string.Empty] =
                    cookie.GetProperty("value").GetString() ?? string.Empty;
            }

            return cookies;
        }

        // Reached when the socket closes before the reply; the caller treats this as not yet
        // logged in.
        return new Dictionary<string, string>();
    }

    private static async Task<string> EvaluateAsync(string webSocketDebuggerUrl, string expression, CancellationToken cancellationToken)
    {
        // returnByValue asks for the result as a plain value instead of a remote object handle, so
        // string results come back in result.result.value.
        var payload = JsonSerializer.Serialize(new
        {
            id = 2,
            method = "Runtime.evaluate",
            @params = new
            {
                expression,
                returnByValue = true
            }
        });

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(webSocketDebuggerUrl), cancellationToken);
        await SendAsync(socket, payload, cancellationToken);

        while (socket.State == WebSocketState.Open)
        {
            var message = await ReceiveStringAsync(socket, cancellationToken);
            if (message.Length == 0)
            {
                break;
            }

            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (!root.TryGetProperty("id", out var idElement) || idElement.GetInt32() != 2)
            {
                continue;
            }

            // A reply without a value, for example from an expression that throws or yields
            // undefined, gives an empty string.
            if (root.TryGetProperty("result", out var result)
                && result.TryGetProperty("result", out var cdpResult)
                && cdpResult.TryGetProperty("value", out var value))
            {
                return value.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        return string.Empty;
    }

    private static async Task SendAsync(ClientWebSocket socket, string payload, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }

    private static async Task<string> ReceiveStringAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Chunks of 64 KB are used; longer messages such as a full page's HTML arrive over several
        // receives and are joined in the memory stream until EndOfMessage.
        var buffer = new ArraySegment<byte>(new byte[64 * 1024]);
        using var stream = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame yields an empty string, which the callers treat as no reply.
                return string.Empty;
            }

            // Only the first result.Count bytes of each chunk are valid.
            stream.Write(buffer.Array!, buffer.Offset, result.Count);
        }
        while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string ExtractContextId(string? url, string? html)
    {
        // The URL is searched first and the HTML only when the URL has no match. The capture stops
        // at &, a quote, an apostrophe or #, so "?contextId=ab%2Fc&x=1" yields "ab/c" after
        // unescaping.
        return ExtractRegexValue(@"contextId=([^&""'#]+)", url)
            ?? ExtractRegexValue(@"contextId=([^&""'#]+)", html)
            ?? string.Empty;
    }

    private static string ExtractCodUsuario(string? url, string? html)
    {
        return ExtractRegexValue(@"CodigoUsuarioSite=([^&""'#]+)", url)
            ?? ExtractRegexValue(@"CodigoUsuarioSite=([^&""'#]+)", html)
            ?? string.Empty;
    }

    /// <summary>
    /// Returns null for blank text or no match, letting callers chain sources with ??; only the
    /// first case-insensitive match is used, and its group is percent-decoded.
    /// </summary>
    private static string? ExtractRegexValue(string pattern, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Only these two properties are read from each /json entry; any others are ignored during
    /// deserialization.
    /// </summary>
    private sealed class DebugTab
    {
        public string WebSocketDebuggerUrl { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
