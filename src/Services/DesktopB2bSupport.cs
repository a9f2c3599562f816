/*
 * Shared helpers for talking to a server-rendered ASP.NET WebForms delivery page over HTTP. They
 * build a cookie container and HttpClient from a captured session, parse the returned HTML with
 * AngleSharp, and classify responses. DesktopB2bSettings takes the site root from the configured
 * login URL so that relative page paths can be resolved against it. Each parsing helper reparses
 * the full HTML on its own. ExtractGridRows and ExtractGridInfo read the same grid separately, and
 * callers pair their results by position.
 */
using System.Net;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using System.Linq;

namespace brarilia.B2bDesktopConnector.Services;

internal sealed class DesktopB2bSettings
{
    public DesktopB2bSettings(Configuration.BrariLiaDesktopOptions options)
    {
        // UriKind.Absolute makes a relative or malformed login URL throw here, when the settings
        // object is built.
        var loginUri = new Uri(options.B2bLoginUrl, UriKind.Absolute);
        BaseUri = new Uri(loginUri.GetLeftPart(UriPartial.Authority));
    }

    public Uri BaseUri { get; }
    /// <summary>
    /// These paths start with '/', so new Uri(BaseUri, path) replaces any path instead of appending
    /// to it.
    /// </summary>
    public string WaitPath => "/Portal/Wait.aspx";
    public string EntregaPath => "/Telnevex.Transportes.Web.UI/Entrega.aspx";
}

internal static class DesktopB2bSupport
{
    public static CookieContainer CreateCookieContainer(DesktopB2bSettings settings, Dictionary<string, string> cookies)
    {
        var container = new CookieContainer();
        foreach (var (nome, valor) in cookies)
        {
            container.Add(settings.BaseUri, new Cookie(nome, valor, "/"));
            var host = settings.BaseUri.Host;
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                container.Add(new Uri($"https://{host[4..]}"), new Cookie(nome, valor, "/"));
            }
        }

        return container;
    }

    /// <summary>
    /// The handler uses the given container, so cookies set by responses persist into later
    /// requests made with the returned client. The caller owns and disposes the client.
    /// </summary>
    public static HttpClient CreateHttpClient(CookieContainer cookieContainer, string? userAgent)
    {
        // Redirects are followed automatically, so a response's RequestMessage.RequestUri is the
        // final address. IsLoginPage inspects that address to catch a redirect to the login page.
        var handler = new HttpClientHandler
        {
            CookieContainer = cookieContainer,
            UseCookies = true,
            AllowAutoRedirect = true,
            AutomaticDecompression =
                DecompressionMethods.GZip
                | DecompressionMethods.Deflate
                | DecompressionMethods.Brotli
        };

        // The client takes ownership of the handler, and the 150-second timeout bounds every
        // request sent through it.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(150) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "pt-BR,pt;q=0.9,en-US;q=0.8,en;q=0.7");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
        client.DefaultRequestHeaders.TryAddWithoutValidation("Pragma", "no-cache");
        if (!string.IsNullOrWhiteSpace(userAgent))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        }

        return client;
    }

    /// <summary>
    /// The response counts as the login page when the final URL path names Login.aspx, or when the
    /// body mentions Login.aspx and contains no 'contextId=' anywhere. A page that links to
    /// Login.aspx but also carries contextId= links is not flagged. With a null or blank body, only
    /// the URL test applies.
    /// </summary>
    public static bool IsLoginPage(Uri uri, string? html = null)
    {
        if (uri.AbsolutePath.Contains("Login.aspx", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(html) &&
               html.Contains("Login.aspx", StringComparison.OrdinalIgnoreCase) &&
               !html.Contains("contextId=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects every named hidden input, such as __VIEWSTATE, into a case-insensitive map. Two
    /// hidden inputs whose names differ only by case make ToDictionary throw. The async AngleSharp
    /// load is awaited synchronously.
    /// </summary>
    public static Dictionary<string, string> ExtractHiddenFields(string html)
    {
        var document = BrowsingContext.New(AngleSharp.Configuration.Default)
            .OpenAsync(req => req.Content(html))
            .GetAwaiter()
            .GetResult();

        return document.QuerySelectorAll("input[type=hidden][name]")
            .OfType<IHtmlInputElement>()
            .ToDictionary(i => i.Name ?? string.Empty, i => i.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds each row through an input whose name contains 'chkEnviar' and builds the row's other
    /// control names from what remains. For example, 'grid$ctl02$chkEnviar' gives the prefix
    /// 'grid$ctl02$' and the DataChegada 'grid$ctl02$txtDataChegadaCliente'. Rows come out in
    /// document order, and the built names are not checked against the page.
    /// </summary>
    public static List<DesktopGridRow> ExtractGridRows(string html)
    {
        var document = BrowsingContext.New(AngleSharp.Configuration.Default)
            .OpenAsync(req => req.Content(html))
            .GetAwaiter()
            .GetResult();

        var rows = new List<DesktopGridRow>();
        foreach (var input in document.QuerySelectorAll("input[name]").OfType<IHtmlInputElement>())
        {
            var name = input.Name ?? string.Empty;
            if (!name.Contains("chkEnviar", StringComparison.Ordinal))
            {
                continue;
            }

            // Replace removes every occurrence of the marker, so the prefix is whatever text
            // surrounds it.
            var prefix = name.Replace("chkEnviar", string.Empty, StringComparison.Ordinal);
            rows.Add(new DesktopGridRow
            {
                ChkEnviar = name,
                DataChegada = prefix + "txtDataChegadaCliente",
                HoraChegada = prefix + "txtHoraChegadaCliente",
                DataEntrega = prefix + "txtDataInicioDescarregamento",
                HoraEntrega = prefix + "txtHoraInicioDescarregamento",
                DataInicioDesc = prefix + "txtDataEntregaEfetiva",
                HoraInicioDesc = prefix + "txtHoraEntregaEfetiva",
                ChkDescarga = prefix + "chkCobrancaDescarga",
                DdlAtraso = prefix + "ddlMotivoAtraso",
                DdlDevolucao = prefix + "ddlMotivoDevolucao"
            });
        }

        return rows;
    }

    public static List<DesktopGridInfo> ExtractGridInfo(string html)
    {
        var document = BrowsingContext.New(AngleSharp.Configuration.Default)
            .OpenAsync(req => req.Content(html))
            .GetAwaiter()
            .GetResult();

        // Uses the first table whose id contains 'gvEntrega'; if there is none, the method returns
        // an empty list.
        var table = document.QuerySelectorAll("table")
            .FirstOrDefault(t => t.Id?.Contains("gvEntrega", StringComparison.OrdinalIgnoreCase) == true);

        var list = new List<DesktopGridInfo>();
        if (table is null)
        {
            return list;
        }

        // Skip(1) drops the header row; the descendant selector also picks up rows of any nested
        // tables.
        foreach (var dataRow in table.QuerySelectorAll("tr").Skip(1))
        {
            var cells = dataRow.QuerySelectorAll("td").ToList();
            // Rows with fewer than five cells are skipped. Cell 0 is ignored, and cells 1 to 4
            // feed Empresa, NotaFiscal, Cliente and PrevisaoEntrega.
            if (cells.Count < 5)
            {
                continue;
            }

            list.Add(new DesktopGridInfo
            {
                Empresa = cells[1].TextContent.Trim(),
                NotaFiscal = cells[2].TextContent.Trim(),
                Cliente = cells[3].TextContent.Trim(),
                PrevisaoEntrega = cells[4].TextContent.Trim()
            });
        }

        return list;
    }

    /// <summary>Valores atuais do grid (pré-preenchidos pelo B2B) para a linha — usado para detectar se já foi enviado.</summary>
    public static Dictionary<string, string> ExtractCurrentRowValues(string html, DesktopGridRow row)
    {
        // Looks up each ToDictionary control name first as an input and then as a select, storing
        // the trimmed value under its snake_case key. A control absent from the page yields an
        // empty string, so every key is present in the result.
        var document = BrowsingContext.New(AngleSharp.Configuration.Default)
            .OpenAsync(req => req.Content(html))
            .GetAwaiter()
            .GetResult();

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in row.ToDictionary())
        {
            if (document.QuerySelector($"input[name=\"{pair.Value}\"]") is IHtmlInputElement input)
            {
                result[pair.Key] = (input.Value ?? string.Empty).Trim();
            }
            else if (document.QuerySelector($"select[name=\"{pair.Value}\"]") is IHtmlSelectElement sel)
            {
                result[pair.Key] = (sel.Value ?? string.Empty).Trim();
            }
            else
            {
                result[pair.Key] = string.Empty;
            }
        }

        return result;
    }

    /// <summary>
    /// Markers are checked in a fixed order, so the success sentence wins even if the error
    /// sentence also appears. With neither sentence, a page that no longer shows any chkEnviar
    /// control counts as processed. A page that still shows the grid is reported as unrecognised.
    /// </summary>
    public static (bool success, string eventMessage) DetectSuccess(string html)
    {
        if (html.Contains("As notas foram processadas com sucesso", StringComparison.OrdinalIgnoreCase))
        {
            return (true, "Entrega enviada com sucesso.");
        }

        if (html.Contains("Ocorreram os seguintes erros", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "O portal retornou erros ao processar as notas.");
        }

        if (!html.Contains("chkEnviar", StringComparison.OrdinalIgnoreCase))
        {
            return (true, "Entrega processada; o grid não permaneceu visível.");
        }

        return (false, "Resposta do portal não reconhecida após o envio.");
    }

    /// <summary>
    /// Both values are parsed strictly as dd/MM/yyyy in the current culture, with no surrounding
    /// spaces allowed. Any null, blank or unparseable value returns false. Only a strictly later
    /// arrival day counts as late: day 5 against forecast day 4 gives true, and the same day gives
    /// false.
    /// </summary>
    public static bool IsLate(string? chegadaData, string? previsaoEntrega)
    {
        if (!DateTime.TryParseExact(chegadaData ?? string.Empty, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var chegada))
        {
            return false;
        }

        if (!DateTime.TryParseExact(previsaoEntrega ?? string.Empty, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var prev))
        {
            return false;
        }

        return chegada > prev;
    }
}

/// <summary>
/// Outcome of loading and searching the delivery page. On success it carries the page HTML, its
/// fresh hidden fields, and the parsed grid rows and info.
/// </summary>
internal sealed class DesktopBuscaCargaResult
{
    public bool Success { get; set; }
    public bool AlreadyFilled { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? StatusCode { get; set; }
    public string Html { get; set; } = string.Empty;
    public Uri UrlEntrega { get; set; } = new("https://www.portal-b2b.example");
    public Dictionary<string, string> HiddenFields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DesktopGridRow> Rows { get; set; } = new();
    public List<DesktopGridInfo> Info { get; set; } = new();

    /// <summary>
    /// Fail and CreateAlreadyFilled both leave Success false. Only the AlreadyFilled flag tells a
    /// caller that the missing rows mean nothing is left to fill.
    /// </summary>
    public static DesktopBuscaCargaResult Fail(string message, int? statusCode = null) =>
        new()
        {
            Success = false,
            Message = message,
            StatusCode = statusCode
        };

    public static DesktopBuscaCargaResult CreateAlreadyFilled(string message, int? statusCode = null) =>
        new()
        {
            Success = false,
            AlreadyFilled = true,
            Message = message,
            StatusCode = statusCode
        };
}

/// <summary>
/// Holds the form field names of one grid row, not their values; ChkEnviar is the row's selection
/// checkbox.
/// </summary>
internal sealed class DesktopGridRow
{
    public string ChkEnviar { get; set; } = string.Empty;
    public string DataChegada { get; set; } = string.Empty;
    public string HoraChegada { get; set; } = string.Empty;
    public string DataEntrega { get; set; } = string.Empty;
    public string HoraEntrega { get; set; } = string.Empty;
    public string DataInicioDesc { get; set; } = string.Empty;
    public string HoraInicioDesc { get; set; } = string.Empty;
    public string ChkDescarga { get; set; } = string.Empty;
    public string DdlAtraso { get; set; } = string.Empty;
    public string DdlDevolucao { get; set; } = string.Empty;

    /// <summary>
    /// Maps snake_case keys to field names for every control except ChkEnviar.
    /// ExtractCurrentRowValues and VerificarGridPreenchido rely on these keys.
    /// </summary>
    public Dictionary<string, string> ToDictionary() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["data_chegada"] = DataChegada,
            ["hora_chegada"] = HoraChegada,
            ["data_entrega"] = DataEntrega,
            ["hora_entrega"] = HoraEntrega,
            ["data_inicio_desc"] = DataInicioDesc,
            ["hora_inicio_desc"] = HoraInicioDesc,
            ["chk_descarga"] = ChkDescarga,
            ["ddl_atraso"] = DdlAtraso,
            ["ddl_devolucao"] = DdlDevolucao
        };
}

/// <summary>
/// Display text from one data row of the grid table, matched to a DesktopGridRow by position.
/// </summary>
internal sealed class DesktopGridInfo
{
    public string Empresa { get; set; } = string.Empty;
    public string NotaFiscal { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public string PrevisaoEntrega { get; set; } = string.Empty;
}
