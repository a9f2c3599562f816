/*
 * Fills the delivery grid of the B2B portal for one pending shipment using a captured browser
 * session, then confirms the result by reloading. ProcessarAsync builds one cookie-backed
 * HttpClient and passes it to every step, so cookies issued by the wait page and by each post
 * carry into the next request. The sequence is: search, optional already-filled check, submission
 * of the search page's hidden fields plus per-row values, a fixed pause, a second search, and a
 * final fill check. Each exit maps to a DesktopProcessamentoResultado with status processado,
 * ja_preenchido or erro.
 */
using System.Net;
using brarilia.B2bDesktopConnector.Configuration;
using brarilia.B2bDesktopConnector.Models;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Services;

/// <summary>
/// Preenche o grid de entregas do B2B Telnevex em uma carga confirmada no Cargo Fleet.
/// </summary>
public sealed class TelnevexEntregaProcessor
{
    /// <summary>
    /// Delay reason value posted for a late row that has no return reason; it replaces any reason
    /// supplied in the pending data.
    /// </summary>
    private const string MotivoAtrasoPrazoTransito = "12";
    /// <summary>
    /// Built once from options; it supplies the site root and the page paths for every request.
    /// </summary>
    private readonly DesktopB2bSettings _settings;

    public TelnevexEntregaProcessor(IOptions<BrariLiaDesktopOptions> options)
    {
        _settings = new DesktopB2bSettings(options.Value);
    }

    /// <summary>
    /// Non-success HTTP replies and portal messages come back as results. Cancellation, network
    /// errors and HTML parsing errors propagate to the caller.
    /// </summary>
    public async Task<DesktopProcessamentoResultado> ProcessarAsync(
        B2bCookieCaptureResult capture,
        DesktopProcessamentoPendente pendencia,
        CancellationToken cancellationToken)
    {
        var dados = pendencia.Dados;
        var cookieContainer = DesktopB2bSupport.CreateCookieContainer(_settings, capture.Cookies);
        using var client = DesktopB2bSupport.CreateHttpClient(cookieContainer, capture.UserAgent);

        // A search that finds no pending invoices is reported as success with ja_preenchido; any
        // other search failure is an erro.
        var busca = await BuscarCargaAsync(client, capture, dados.IdCargaB2b, cancellationToken);
        if (!busca.Success)
        {
            return new DesktopProcessamentoResultado
            {
                CodEmbarque = pendencia.CodEmbarque,
                IdCarga = dados.IdCarga,
                IdCargaB2b = dados.IdCargaB2b,
                Sucesso = busca.AlreadyFilled,
                Status = busca.AlreadyFilled ? "ja_preenchido" : "erro",
                Mensagem = busca.Message,
                HttpStatus = busca.StatusCode
            };
        }

        // Unless reprocessing is forced, a grid whose rows all already show data is not submitted
        // again.
        if (!pendencia.ForcarReprocessamento)
        {
            var jaPreenchido = VerificarGridPreenchido(busca.Html, busca.Rows);
            if (jaPreenchido.preenchido)
            {
                return new DesktopProcessamentoResultado
                {
                    CodEmbarque = pendencia.CodEmbarque,
                    IdCarga = dados.IdCarga,
                    IdCargaB2b = dados.IdCargaB2b,
                    Sucesso = true,
                    Status = "ja_preenchido",
                    Mensagem = jaPreenchido.motivo
                };
            }
        }

        // The submission reuses the hidden fields, including the view state, that were parsed from
        // the search response held in busca.
        var envio = await EnviarPreenchimentoAsync(client, busca, dados, cancellationToken);
        if (!envio.Sucesso)
        {
            return new DesktopProcessamentoResultado
            {
                CodEmbarque = pendencia.CodEmbarque,
                IdCarga = dados.IdCarga,
                IdCargaB2b = dados.IdCargaB2b,
                Sucesso = false,
                Status = "erro",
                Mensagem = $"[Etapa: preenchimento] {envio.Mensagem}",
                HttpStatus = envio.StatusCode
            };
        }

        // Waits 2.5 seconds, cancellably, before reloading the grid to read back what the portal
        // stored.
        await Task.Delay(TimeSpan.FromMilliseconds(2500), cancellationToken);
        var verificacao = await BuscarCargaAsync(client, capture, dados.IdCargaB2b, cancellationToken);
        if (!verificacao.Success)
        {
            // If the second search finds no pending invoices, the submission is taken as having
            // cleared the grid.
            if (verificacao.AlreadyFilled)
            {
                return new DesktopProcessamentoResultado
                {
                    CodEmbarque = pendencia.CodEmbarque,
                    IdCarga = dados.IdCarga,
                    IdCargaB2b = dados.IdCargaB2b,
                    Sucesso = true,
                    Status = "ja_preenchido",
                    Mensagem = verificacao.Message,
                    HttpStatus = verificacao.StatusCode
                };
            }

            return new DesktopProcessamentoResultado
            {
                CodEmbarque = pendencia.CodEmbarque,
                IdCarga = dados.IdCarga,
                IdCargaB2b = dados.IdCargaB2b,
                Sucesso = false,
                Status = "erro",
                Mensagem = $"[Etapa: verificação] {verificacao.Message}",
                HttpStatus = verificacao.StatusCode
            };
        }

        var gridOk = VerificarGridPreenchido(verificacao.Html, verificacao.Rows);
        // With forced reprocessing the result is success even when the reloaded rows do not all
        // show data; the message says which case applied.
        if (gridOk.preenchido || pendencia.ForcarReprocessamento)
        {
            return new DesktopProcessamentoResultado
            {
                CodEmbarque = pendencia.CodEmbarque,
                IdCarga = dados.IdCarga,
                IdCargaB2b = dados.IdCargaB2b,
                Sucesso = true,
                Status = "processado",
                Mensagem = gridOk.preenchido ? "Confirmado no B2B." : "Enviado ao B2B; verificação relaxada por reprocessamento."
            };
        }

        return new DesktopProcessamentoResultado
        {
            CodEmbarque = pendencia.CodEmbarque,
            IdCarga = dados.IdCarga,
            IdCargaB2b = dados.IdCargaB2b,
            Sucesso = false,
            Status = "erro",
            Mensagem = $"[Etapa: verificação] {gridOk.motivo}"
        };
    }

    /// <summary>
    /// Opens the delivery page through the wait page, checks the session, then posts a search for
    /// the given shipment code. It returns either the search response with its grid parsed or a
    /// failure result.
    /// </summary>
    private async Task<DesktopBuscaCargaResult> BuscarCargaAsync(
        HttpClient client,
        B2bCookieCaptureResult capture,
        string codigo,
        CancellationToken cancellationToken)
    {
        var urlEntrega = new Uri(_settings.BaseUri, $"{_settings.EntregaPath}?contextId={capture.ContextId}");
        var urlWait = new Uri(_settings.BaseUri,
            $"{_settings.WaitPath}?contextId={capture.ContextId}&CodigoSite=TRG&CodigoUsuarioSite={capture.CodUsuario}&Acao={Uri.EscapeDataString(_settings.EntregaPath)}");

        // The wait page response is neither read nor checked. Its only lasting effect here is any
        // cookies it sets in the shared container.
        await client.GetAsync(urlWait, cancellationToken);

        using var getEntrega = new HttpRequestMessage(HttpMethod.Get, urlEntrega)
        {
            Headers = { Referrer = urlWait }
        };
        var entregaResp = await client.SendAsync(getEntrega, cancellationToken);
        var entregaHtml = await entregaResp.Content.ReadAsStringAsync(cancellationToken);
        // The body is read before the status check, and a non-success status returns a failure
        // carrying that code.
        if (!entregaResp.IsSuccessStatusCode)
        {
            return DesktopBuscaCargaResult.Fail($"Falha ao abrir Entregas: HTTP {(int)entregaResp.StatusCode}", (int)entregaResp.StatusCode);
        }

        var hidden = DesktopB2bSupport.ExtractHiddenFields(entregaHtml);
        // A page with no __VIEWSTATE field, or one recognised as the login page by its final URL
        // or content, means the session is unusable. This failure carries no status code.
        if (!hidden.ContainsKey("__VIEWSTATE") || DesktopB2bSupport.IsLoginPage(entregaResp.RequestMessage?.RequestUri ?? urlEntrega, entregaHtml))
        {
            return DesktopBuscaCargaResult.Fail("Sessão B2B inválida ou expirada. Faça login novamente.");
        }

        // Starts from the page's own hidden fields and overrides the filter inputs, leaving the
        // event fields empty. The btnProcurar.x/.y pair is what a browser submits when that image
        // button is clicked.
        var buscaFields = new Dictionary<string, string>(hidden, StringComparer.OrdinalIgnoreCase)
        {
            ["__EVENTTARGET"] = "",
            ["__EVENTARGUMENT"] = "",
            ["txtCodigoCargaFiltro"] = codigo,
            ["txtBranchFiltro"] = "",
            ["txtNotaFiscalFiltro"] = "",
            ["txtSeriesFiltro"] = "",
            ["btnProcurar.x"] = "43",
            ["btnProcurar.y"] = "19"
        };

        using var postBusca = new HttpRequestMessage(HttpMethod.Post, urlEntrega)
        {
            Content = new FormUrlEncodedContent(buscaFields),
            Headers = { Referrer = urlEntrega }
        };
        postBusca.Headers.TryAddWithoutValidation("Origin", _settings.BaseUri.GetLeftPart(UriPartial.Authority));
        var buscaResp = await client.SendAsync(postBusca, cancellationToken);
        var buscaHtml = await buscaResp.Content.ReadAsStringAsync(cancellationToken);
        // 403 is tested before the generic status check so that it gets its own reauthentication
        // message.
        if (buscaResp.StatusCode == HttpStatusCode.Forbidden)
        {
            return DesktopBuscaCargaResult.Fail("Bloqueado pelo Akamai (403) — reautentique.", 403);
        }

        if (!buscaResp.IsSuccessStatusCode)
        {
            return DesktopBuscaCargaResult.Fail($"Erro na busca: HTTP {(int)buscaResp.StatusCode}", (int)buscaResp.StatusCode);
        }

        // With no chkEnviar control in the result, there are no editable rows. The portal's
        // no-pending-invoices sentence yields an already-filled result; anything else yields a
        // not-found failure.
        if (!buscaHtml.Contains("chkEnviar", StringComparison.OrdinalIgnoreCase))
        {
            if (buscaHtml.Contains("Não Existem notas para esta Carga a serem preenchidas", StringComparison.OrdinalIgnoreCase))
            {
                return DesktopBuscaCargaResult.CreateAlreadyFilled(
                    $"Carga '{codigo}' não possui notas pendentes no B2B.", (int)buscaResp.StatusCode);
            }

            return DesktopBuscaCargaResult.Fail($"Nenhuma entrega encontrada para '{codigo}'.", (int)buscaResp.StatusCode);
        }

        // Hidden fields are read again from the search response rather than reused from the first
        // page, because EnviarPreenchimentoAsync posts back this response's form.
        return new DesktopBuscaCargaResult
        {
            Success = true,
            StatusCode = (int)buscaResp.StatusCode,
            Message = "Carga encontrada.",
            Html = buscaHtml,
            UrlEntrega = urlEntrega,
            HiddenFields = DesktopB2bSupport.ExtractHiddenFields(buscaHtml),
            Rows = DesktopB2bSupport.ExtractGridRows(buscaHtml),
            Info = DesktopB2bSupport.ExtractGridInfo(buscaHtml)
        };
    }

    /// <summary>
    /// Builds the submit form from the search page's hidden fields and the per-row values, posts
    /// it, and classifies the reply into success, message and status code.
    /// </summary>
    private async Task<(bool Sucesso, string Mensagem, int? StatusCode)> EnviarPreenchimentoAsync(
        HttpClient client,
        DesktopBuscaCargaResult busca,
        EmbarqueConfirmacaoDados dados,
        CancellationToken cancellationToken)
    {
        // Uses the same filter fields as the search, but the clicked image button is btnEnviar
        // instead of btnProcurar.
        var fields = new Dictionary<string, string>(busca.HiddenFields, StringComparer.OrdinalIgnoreCase)
        {
            ["__EVENTTARGET"] = "",
            ["__EVENTARGUMENT"] = "",
            ["txtCodigoCargaFiltro"] = dados.IdCargaB2b,
            ["txtBranchFiltro"] = "",
            ["txtNotaFiscalFiltro"] = "",
            ["txtSeriesFiltro"] = "",
            ["btnEnviar.x"] = "50",
            ["btnEnviar.y"] = "15"
        };

        var nfsDevolucao = dados.NfsDevolucao ?? new Dictionary<string, string>();
        // Rows and Info are paired by index. A row without a matching Info gets no return-reason
        // lookup and no late check.
        foreach (var (row, index) in busca.Rows.Select((row, index) => (row, index)))
        {
            var info = index < busca.Info.Count ? busca.Info[index] : null;
            var notaFiscal = (info?.NotaFiscal ?? string.Empty).Trim();
            // The invoice number is looked up first with leading zeros removed and then as shown;
            // '000123' tries '123', then '000123'. An all-zero number skips the first lookup.
            var notaSemZeros = notaFiscal.TrimStart('0');
            // A single space stands for no return reason throughout this loop.
            var motivoDev = " ";
            if (!string.IsNullOrWhiteSpace(notaSemZeros) && nfsDevolucao.TryGetValue(notaSemZeros, out var motivo))
            {
                motivoDev = motivo;
            }
            else if (!string.IsNullOrWhiteSpace(notaFiscal) && nfsDevolucao.TryGetValue(notaFiscal, out motivo))
            {
                motivoDev = motivo;
            }

            // Any reason other than blank marks the row as a return; IsNullOrWhiteSpace already
            // rejects the single space.
            var entregaComDevolucao = !string.IsNullOrWhiteSpace(motivoDev) && motivoDev != " ";
            // A missing delay reason becomes a single space. A late row that is not a return then
            // gets MotivoAtrasoPrazoTransito instead, even over a supplied reason.
            var motivoAtraso = string.IsNullOrWhiteSpace(dados.MotivoAtraso) ? " " : dados.MotivoAtraso;
            if (!entregaComDevolucao && info is not null &&
                DesktopB2bSupport.IsLate(dados.ChegadaData, info.PrevisaoEntrega))
            {
                motivoAtraso = MotivoAtrasoPrazoTransito;
            }

            // Every row is ticked for sending and always gets the arrival date and time. A return
            // row has its delivery and unload fields emptied and its delay reason set to a space.
            // Any other row gets FimDescData and FimDescHora in both date/time pairs.
            fields[row.ChkEnviar] = "on";
            fields[row.DataChegada] = dados.ChegadaData;
            fields[row.HoraChegada] = dados.ChegadaHora;
            fields[row.DataEntrega] = entregaComDevolucao ? string.Empty : dados.FimDescData;
            fields[row.HoraEntrega] = entregaComDevolucao ? string.Empty : dados.FimDescHora;
            fields[row.DataInicioDesc] = entregaComDevolucao ? string.Empty : dados.FimDescData;
            fields[row.HoraInicioDesc] = entregaComDevolucao ? string.Empty : dados.FimDescHora;
            fields[row.DdlAtraso] = entregaComDevolucao ? " " : motivoAtraso;
            fields[row.DdlDevolucao] = motivoDev;
            // The charge checkbox is added only when CobrouDescarga is true. Leaving it out
            // matches an unchecked HTML checkbox, which a form does not send.
            if (dados.CobrouDescarga)
            {
                fields[row.ChkDescarga] = "on";
            }
        }

        using var post = new HttpRequestMessage(HttpMethod.Post, busca.UrlEntrega)
        {
            Content = new FormUrlEncodedContent(fields),
            Headers = { Referrer = busca.UrlEntrega }
        };
        post.Headers.TryAddWithoutValidation("Origin", _settings.BaseUri.GetLeftPart(UriPartial.Authority));
        var response = await client.SendAsync(post, cancellationToken);
        var html = await response.Content.ReadAsStringAsync(cancellationToken);
        // The reply is classified in order: 403 first, then the login page, then the page text
        // through DetectSuccess.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return (false, "Bloqueado pelo Akamai (403) — reautentique.", 403);
        }

        if (DesktopB2bSupport.IsLoginPage(response.RequestMessage?.RequestUri ?? busca.UrlEntrega, html))
        {
            return (false, "Sessão B2B inválida ou expirada. Faça login novamente.", (int)response.StatusCode);
        }

        var (ok, mensagem) = DesktopB2bSupport.DetectSuccess(html);
        return (ok, mensagem, (int)response.StatusCode);
    }

    /// <summary>
    /// A row counts as filled when it shows both arrival date and time, both delivery date and
    /// time, or a return reason other than blank. The grid passes only if every row is filled, and
    /// an empty row list fails. The reason text gives the count, e.g. '2/3 linha(s) com dados no
    /// B2B.'
    /// </summary>
    private static (bool preenchido, string motivo) VerificarGridPreenchido(
        string html,
        IReadOnlyList<DesktopGridRow> rows)
    {
        if (rows.Count == 0)
        {
            return (false, "Nenhuma linha no grid do B2B.");
        }

        var preenchidos = 0;
        foreach (var row in rows)
        {
            // Each call reparses the full HTML, once per row.
            var dados = DesktopB2bSupport.ExtractCurrentRowValues(html, row);
            var tem = false;
            if (!string.IsNullOrWhiteSpace(dados.GetValueOrDefault("data_chegada")) &&
                !string.IsNullOrWhiteSpace(dados.GetValueOrDefault("hora_chegada")))
            {
                tem = true;
            }

            if (!string.IsNullOrWhiteSpace(dados.GetValueOrDefault("data_entrega")) &&
                !string.IsNullOrWhiteSpace(dados.GetValueOrDefault("hora_entrega")))
            {
                tem = true;
            }

            if (!string.IsNullOrWhiteSpace(dados.GetValueOrDefault("ddl_devolucao")) &&
                dados.GetValueOrDefault("ddl_devolucao") != " ")
            {
                tem = true;
            }

            if (tem)
            {
                preenchidos++;
            }
        }

        return (preenchidos == rows.Count, $"{preenchidos}/{rows.Count} linha(s) com dados no B2B.");
    }
}
