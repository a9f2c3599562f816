/*
 * Pairs a CodEmbarque and a reprocess flag with confirmation data that starts non-null.
 */
namespace brarilia.B2bDesktopConnector.Models;

public sealed class DesktopProcessamentoPendente
{
    public string CodEmbarque { get; set; } = string.Empty;
    public bool ForcarReprocessamento { get; set; }
    public EmbarqueConfirmacaoDados Dados { get; set; } = new();
}
