using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using brarilia.B2bDesktopConnector.Configuration;
using brarilia.B2bDesktopConnector.Models;
using brarilia.B2bDesktopConnector.Services;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Tests;

/// <summary>
/// Starts the stand-in portal as the proxy for the portal's host name, then captures a session
/// through the real Chromium, logging in through its DevTools port as the user would.
/// </summary>
public sealed class PortalFixture : IAsyncLifetime
{
    private Process? _portal;

    public BrariLiaDesktopOptions Options { get; } = new()
    {
        B2bLoginUrl = "http://www.telnevex-parceiro.com.br/Portal/Login.aspx",
        ChromePath = Path.Combine(TestSupport.StubsDirectory, "chromium"),
        BrowserDebugPort = TestSupport.FreePort(),
        ConnectTimeoutSeconds = 60
    };

    public B2bCookieCaptureResult Capture { get; private set; } = new();

    public async Task InitializeAsync()
    {
        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(TestSupport.StubsDirectory, "portal.py"));
        startInfo.ArgumentList.Add("0");
        _portal = Process.Start(startInfo)!;
        var proxy = $"http://127.0.0.1:{await _portal.StandardOutput.ReadLineAsync()}";
        Environment.SetEnvironmentVariable("http_proxy", proxy);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        HttpClient.DefaultProxy = new WebProxy(proxy) { BypassProxyOnLocal = true };

        var connector = new TelnevexBrowserConnector(Microsoft.Extensions.Options.Options.Create(Options));
        var capture = connector.ConnectAndCaptureAsync(null, CancellationToken.None);
        await TestSupport.LoginThroughDevToolsAsync(Options.BrowserDebugPort, "joao");
        Capture = await capture;
    }

    public async Task DisposeAsync()
    {
        await TestSupport.CloseBrowserAsync(Options.BrowserDebugPort);
        TestSupport.Stop(_portal);
    }
}

public class PortalTests(PortalFixture portal) : IClassFixture<PortalFixture>
{
    private Task<DesktopProcessamentoResultado> ProcessarAsync(string idCargaB2b, string chegadaData, B2bCookieCaptureResult? capture = null) =>
        new TelnevexEntregaProcessor(Options.Create(portal.Options)).ProcessarAsync(
            capture ?? portal.Capture,
            new DesktopProcessamentoPendente
            {
                CodEmbarque = "EMB-" + idCargaB2b,
                Dados = new EmbarqueConfirmacaoDados
                {
                    IdCargaB2b = idCargaB2b,
                    ChegadaData = chegadaData,
                    ChegadaHora = "08:30",
                    FimDescData = "12/12/2026",
                    FimDescHora = "09:45",
                    // Note 000456 is returned; note 000123 arrives after its forecast of 10/12/2026.
                    NfsDevolucao = new() { ["456"] = "02" }
                }
            },
            CancellationToken.None);

    [Fact]
    public async Task Captured_session_fills_the_grid_then_finds_it_filled()
    {
        Assert.True(portal.Capture.Success, portal.Capture.Message);
        Assert.True(portal.Capture.Cookies.ContainsKey("ASP.NET_SessionId"));
        Assert.NotEmpty(portal.Capture.ContextId);
        Assert.Equal("joao", portal.Capture.CodUsuario);

        var first = await ProcessarAsync("1001", "12/12/2026");
        Assert.Equal(("processado", true), (first.Status, first.Sucesso));
        var again = await ProcessarAsync("1001", "12/12/2026");
        Assert.Equal(("ja_preenchido", "2/2 linha(s) com dados no B2B."), (again.Status, again.Mensagem));
    }

    [Fact]
    public async Task Portal_errors_are_reported_by_stage()
    {
        var unknownSession = new B2bCookieCaptureResult
        {
            Cookies = new() { ["ASP.NET_SessionId"] = "desconhecida" },
            ContextId = portal.Capture.ContextId
        };
        var expired = await ProcessarAsync("1001", "12/12/2026", unknownSession);
        Assert.Equal(("erro", "Sessão B2B inválida ou expirada. Faça login novamente."), (expired.Status, expired.Mensagem));

        var unknownLoad = await ProcessarAsync("9999", "12/12/2026");
        Assert.Equal(("erro", "Nenhuma entrega encontrada para '9999'."), (unknownLoad.Status, unknownLoad.Mensagem));

        var noNotes = await ProcessarAsync("1003", "12/12/2026");
        Assert.Equal(("ja_preenchido", true), (noNotes.Status, noNotes.Sucesso));

        var refused = await ProcessarAsync("1002", "");
        Assert.Equal(("erro", "[Etapa: preenchimento] O portal retornou erros ao processar as notas."), (refused.Status, refused.Mensagem));
    }
}

public class CaptureTests
{
    private static Task<B2bCookieCaptureResult> CaptureAsync(int debugPort) =>
        new TelnevexBrowserConnector(Options.Create(new BrariLiaDesktopOptions
        {
            ChromePath = "/bin/true",
            BrowserDebugPort = debugPort,
            ConnectTimeoutSeconds = 3
        })).ConnectAndCaptureAsync(null, CancellationToken.None);

    [Fact]
    public async Task Capture_keeps_polling_until_timeout_while_the_browser_is_not_ready()
    {
        // The started browser is not listening on the debug port yet.
        var notListening = CaptureAsync(TestSupport.FreePort());

        // A logged-in tab whose debug socket closes before it replies, as when the tab navigates.
        var port = TestSupport.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeTabWhoseSocketClosesAsync(listener, port);

        foreach (var capture in await Task.WhenAll(notListening, CaptureAsync(port)))
        {
            Assert.Equal((false, "Timeout aguardando login no B2B (3s)."), (capture.Success, capture.Message));
        }
    }

    private static async Task ServeTabWhoseSocketClosesAsync(HttpListener listener, int port)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            if (context.Request.IsWebSocketRequest)
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                continue;
            }

            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                $$"""[{"url":"http://www.telnevex-parceiro.com.br/Portal/PortalTelnevex.aspx","webSocketDebuggerUrl":"ws://127.0.0.1:{{port}}/devtools/page/1"}]"""));
            context.Response.Close();
        }
    }
}
