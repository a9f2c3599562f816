using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace brarilia.B2bDesktopConnector.Tests;

internal static class TestSupport
{
    public static readonly string StubsDirectory = FindStubs(AppContext.BaseDirectory);

    private static string FindStubs(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs"))
            ? Path.Combine(directory, "stubs")
            : FindStubs(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Sends one DevTools command and returns the string value of its reply, if any.</summary>
    public static async Task<string> DevToolsAsync(string webSocketUrl, string method, object parameters)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { id = 1, method, @params = parameters });
        await socket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[1 << 16];
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return result.MessageType == WebSocketMessageType.Close
            ? string.Empty
            : Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    /// <summary>Types the user's login into the portal's login tab, as the user would.</summary>
    public static async Task LoginThroughDevToolsAsync(int debugPort, string user)
    {
        using var http = new HttpClient();
        for (var attempt = 0; attempt < 60; attempt++)
        {
            await Task.Delay(500);
            var tabs = await TryGetAsync<List<JsonElement>>(http, $"http://127.0.0.1:{debugPort}/json");
            var tab = tabs?.FirstOrDefault(t => t.GetProperty("url").GetString()!.Contains("Login.aspx"));
            if (tab is not { ValueKind: JsonValueKind.Object })
            {
                continue;
            }

            var reply = await DevToolsAsync(tab.Value.GetProperty("webSocketDebuggerUrl").GetString()!, "Runtime.evaluate", new
            {
                expression = "document.forms.length ? (document.querySelector('[name=txtUsuario]').value = '" + user +
                             "', document.querySelector('[name=txtSenha]').value = 'segredo', document.forms[0].submit(), 'ok') : ''",
                returnByValue = true
            });
            if (reply.Contains("\"ok\""))
            {
                return;
            }
        }

        throw new TimeoutException("A página de login não abriu no navegador.");
    }

    public static async Task CloseBrowserAsync(int debugPort)
    {
        using var http = new HttpClient();
        var version = await TryGetAsync<JsonElement>(http, $"http://127.0.0.1:{debugPort}/json/version");
        if (version.ValueKind == JsonValueKind.Object)
        {
            await DevToolsAsync(version.GetProperty("webSocketDebuggerUrl").GetString()!, "Browser.close", new { });
        }
    }

    private static async Task<T?> TryGetAsync<T>(HttpClient http, string url)
    {
        try
        {
            return await http.GetFromJsonAsync<T>(url);
        }
        catch (HttpRequestException)
        {
            return default;
        }
    }

    public static void Stop(Process? process)
    {
        if (process is { HasExited: false })
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }
}
