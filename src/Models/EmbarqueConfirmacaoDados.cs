/*
 * Holds mutable confirmation fields for a CodEmbarque: a descarga flag, identifiers, dates and
 * times kept as separate unparsed strings, a delay reason and a dictionary.
 */
using System;
using System.Collections.Generic;

namespace brarilia.B2bDesktopConnector.Models;

public sealed class EmbarqueConfirmacaoDados
{
    public bool CobrouDescarga { get; set; }
    public string CodEmbarque { get; set; } = string.Empty;
    public string IdCarga { get; set; } = string.Empty;
    public string IdCargaB2b { get; set; } = string.Empty;
    public string ChegadaData { get; set; } = string.Empty;
    public string ChegadaHora { get; set; } = string.Empty;
    public string EntregaData { get; set; } = string.Empty;
    public string EntregaHora { get; set; } = string.Empty;
    public string FimDescData { get; set; } = string.Empty;
    public string FimDescHora { get; set; } = string.Empty;
    public string MotivoAtraso { get; set; } = string.Empty;
    /// <summary>
    /// Keys compare ordinally and ignore case, so keys that differ only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, string> NfsDevolucao { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
