namespace brarilia.B2bDesktopConnector.Models;

public sealed class DesktopProcessamentoResultado
{
    public string CodEmbarque { get; init; } = string.Empty;
    public string IdCarga { get; init; } = string.Empty;
    public string IdCargaB2b { get; init; } = string.Empty;
    public bool Sucesso { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Mensagem { get; init; } = string.Empty;
    public int? HttpStatus { get; init; }
}
