/*
 * Defines four System.Text.Json reply types for the connector. JsonPropertyName maps each property
 * to its lowercase or snake_case JSON key, so the C# names can differ from the names on the wire.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace brarilia.B2bDesktopConnector.Models;

public sealed class TelnevexConnectorAuthResult
{
    [JsonPropertyName("sucesso")]
    public bool Sucesso { get; set; }

    [JsonPropertyName("validado")]
    public bool Validado { get; set; }

    [JsonPropertyName("cookies_count")]
    public int CookiesCount { get; set; }

    [JsonPropertyName("mensagem")]
    public string Mensagem { get; set; } = string.Empty;
}

public sealed class TelnevexConnectorEntregaResult
{
    [JsonPropertyName("sucesso")]
    public bool Sucesso { get; set; }

    [JsonPropertyName("ja_preenchido")]
    public bool JaPreenchido { get; set; }

    /// <summary>
    /// Nullable, so a reply that omits the HTTP status or sends null leaves this without a value
    /// instead of zero.
    /// </summary>
    [JsonPropertyName("status_http")]
    public int? StatusHttp { get; set; }

    /// <summary>
    /// Typed as object, so System.Text.Json reads any JSON value here into a JsonElement.
    /// </summary>
    [JsonPropertyName("detalhes")]
    public object? Detalhes { get; set; }

    [JsonPropertyName("mensagem")]
    public string Mensagem { get; set; } = string.Empty;
}

public sealed class TelnevexConnectorSessionValidation
{
    [JsonPropertyName("validado")]
    public bool Validado { get; set; }

    [JsonPropertyName("mensagem")]
    public string Mensagem { get; set; } = string.Empty;
}

public sealed class TelnevexConnectorBrowserState
{
    [JsonPropertyName("aberto")]
    public bool Aberto { get; set; }

    [JsonPropertyName("mensagem")]
    public string Mensagem { get; set; } = string.Empty;
}
