/*
 * Calls a local HTTP connector service, reached through BundledPythonConnectorHost, to start
 * interactive portal login, check the session, read browser state and submit delivery data. Each
 * public method first awaits EnsureStartedAsync and builds a fresh client aimed at the host's
 * address and key. It then sends a request under the session's tenant and the "default" account
 * and passes the reply to ReadAsync. ReadAsync turns a non-success status or a null JSON body into
 * an InvalidOperationException.
 */
using brarilia.B2bDesktopConnector.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace brarilia.B2bDesktopConnector.Services;

public sealed class TelnevexConnectorClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BundledPythonConnectorHost _host;
    /// <summary>
    /// Web defaults read responses case-insensitively and apply camelCase naming, which leaves the
    /// payload's snake_case names such as id_carga_b2b as written, since their first letter is
    /// already lowercase.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public TelnevexConnectorClient(IHttpClientFactory httpClientFactory, BundledPythonConnectorHost host)
    {
        _httpClientFactory = httpClientFactory;
        _host = host;
    }

    public async Task<TelnevexConnectorAuthResult> StartInteractiveAuthAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // Makes sure the service is running before the request is sent.
        await _host.EnsureStartedAsync(cancellationToken);
        using var client = CreateClient();
        // The start request carries no body; the tenant in the path is the only input.
        using var response = await client.PostAsync(
            $"tenants/{session.Tenant}/accounts/default/auth/start-interactive",
            null,
            cancellationToken);

        return await ReadAsync<TelnevexConnectorAuthResult>(response, cancellationToken);
    }

    public async Task<TelnevexConnectorSessionValidation> ValidateSessionAsync(AuthSession session, CancellationToken cancellationToken)
    {
        await _host.EnsureStartedAsync(cancellationToken);
        using var client = CreateClient();
        using var response = await client.GetAsync(
            $"tenants/{session.Tenant}/accounts/default/session/validate",
            cancellationToken);

        return await ReadAsync<TelnevexConnectorSessionValidation>(response, cancellationToken);
    }

    public async Task<TelnevexConnectorBrowserState> GetBrowserStateAsync(AuthSession session, CancellationToken cancellationToken)
    {
        await _host.EnsureStartedAsync(cancellationToken);
        using var client = CreateClient();
        using var response = await client.GetAsync(
            $"tenants/{session.Tenant}/accounts/default/session/browser-state",
            cancellationToken);

        return await ReadAsync<TelnevexConnectorBrowserState>(response, cancellationToken);
    }

    public async Task<TelnevexConnectorEntregaResult> PreencherTodasLinhasAsync(
        AuthSession session,
        DesktopProcessamentoPendente pendencia,
        bool usarMotivoDevolucaoPadrao,
        string motivoDevolucaoPadraoCodigo,
        CancellationToken cancellationToken)
    {
        await _host.EnsureStartedAsync(cancellationToken);
        using var client = CreateClient();

        var dados = pendencia.Dados;
        var nfsDevolucao = dados.NfsDevolucao;
        // With the default reason turned on, every listed return note keeps its key but gets the
        // same reason code, so {"123":"A","456":"B"} becomes {"123":X,"456":X} for code X.
        // ToDictionary builds a new dictionary, so pendencia.Dados keeps its original reasons.
        if (usarMotivoDevolucaoPadrao && nfsDevolucao.Count > 0)
        {
            nfsDevolucao = nfsDevolucao.ToDictionary(
                kvp => kvp.Key,
                _ => motivoDevolucaoPadraoCodigo,
                StringComparer.OrdinalIgnoreCase);
        }

        // Every field except the reason map and the three fixed values is copied unchanged from
        // the pending item's data.
        var payload = new
        {
            id_carga_b2b = dados.IdCargaB2b,
            chegada_data = dados.ChegadaData,
            chegada_hora = dados.ChegadaHora,
            entrega_data = dados.EntregaData,
            entrega_hora = dados.EntregaHora,
            fim_desc_data = dados.FimDescData,
            fim_desc_hora = dados.FimDescHora,
            cobrou_descarga = dados.CobrouDescarga,
            codigo_motivo = " ",
            numero_responsavel = " ",
            devolve_ate_hora = 150,
            nfs_devolucao = nfsDevolucao
        };

        using var response = await client.PostAsync(
            $"tenants/{session.Tenant}/accounts/default/entregas/preencher-todas-linhas",
            new StringContent(
                JsonSerializer.Serialize(payload, _jsonOptions),
                Encoding.UTF8,
                "application/json"),
            cancellationToken);

        return await ReadAsync<TelnevexConnectorEntregaResult>(response, cancellationToken);
    }

    private HttpClient CreateClient()
    {
        // Each call gets its own client from the factory with the host's current address and API
        // key.
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri($"http://{_host.ApiHost}:{_host.ApiPort}/");
        // Five minutes gives the fill operation time to finish before HttpClient cancels it.
        client.Timeout = TimeSpan.FromMinutes(5);
        client.DefaultRequestHeaders.Add("x-api-key", _host.ApiKey);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "local");
        return client;
    }

    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read before the status check so the connector's own error text can become
        // the exception message.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(content)
                    ? $"Conector local retornou HTTP {(int)response.StatusCode}."
                    : content);
        }

        // A literal JSON null deserializes to null and is rejected below; a body that is not valid
        // JSON throws from the serializer instead.
        var data = JsonSerializer.Deserialize<T>(content, _jsonOptions);
        if (data == null)
        {
            throw new InvalidOperationException("Resposta inválida do conector local.");
        }

        return data;
    }
}
