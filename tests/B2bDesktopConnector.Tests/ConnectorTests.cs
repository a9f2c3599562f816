using System.Net.Sockets;
using System.Text.Json;
using brarilia.B2bDesktopConnector.Configuration;
using brarilia.B2bDesktopConnector.Models;
using brarilia.B2bDesktopConnector.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Tests;

public class ConnectorTests
{
    private static readonly IHttpClientFactory HttpClientFactory =
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    private static BundledPythonConnectorHost CreateHost(int port, string apiKey) =>
        new(Options.Create(new BrariLiaDesktopOptions
        {
            ConnectorApiPort = port,
            ConnectorApiKey = apiKey,
            ConnectorPythonExecutablePath = "/usr/bin/python3",
            ConnectorBundleDirectory = Path.Combine(TestSupport.StubsDirectory, "connector-bundle")
        }));

    private static readonly DesktopProcessamentoPendente Pendencia = new()
    {
        CodEmbarque = "EMB-1001",
        Dados = new EmbarqueConfirmacaoDados
        {
            IdCargaB2b = "1001",
            NfsDevolucao = new() { ["123"] = "01", ["456"] = "02" }
        }
    };

    [Fact]
    public async Task Started_service_authenticates_and_fills_with_the_default_reason()
    {
        var session = new AuthSession { Tenant = "t1" };
        var port = TestSupport.FreePort();
        using var host = CreateHost(port, "chave-teste");
        var client = new TelnevexConnectorClient(HttpClientFactory, host);

        Assert.True((await client.StartInteractiveAuthAsync(session, CancellationToken.None)).Sucesso);
        Assert.True((await client.ValidateSessionAsync(session, CancellationToken.None)).Validado);
        var filled = await client.PreencherTodasLinhasAsync(session, Pendencia, true, "Z", CancellationToken.None);
        Assert.True(filled.Sucesso);
        var nfs = ((JsonElement)filled.Detalhes!).GetProperty("nfs_devolucao");
        Assert.Equal("""{"123":"Z","456":"Z"}""", JsonSerializer.Serialize(nfs));

        var again = await client.PreencherTodasLinhasAsync(session, Pendencia, true, "Z", CancellationToken.None);
        Assert.True(again.JaPreenchido);

        host.Dispose();
        using var probe = new TcpClient();
        await Assert.ThrowsAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", port));
    }

    [Fact]
    public async Task Wrong_key_fails_with_the_service_message_and_a_found_service_is_left_running()
    {
        var port = TestSupport.FreePort();
        var session = new AuthSession { Tenant = "t2" };
        using var owner = CreateHost(port, "chave-certa");
        await owner.EnsureStartedAsync(CancellationToken.None);

        using (var stranger = CreateHost(port, "chave-errada"))
        {
            var client = new TelnevexConnectorClient(HttpClientFactory, stranger);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => client.ValidateSessionAsync(session, CancellationToken.None));
            Assert.Contains("x-api-key inválida", error.Message);
        }

        var state = await new TelnevexConnectorClient(HttpClientFactory, owner).GetBrowserStateAsync(session, CancellationToken.None);
        Assert.False(state.Aberto);
    }
}
