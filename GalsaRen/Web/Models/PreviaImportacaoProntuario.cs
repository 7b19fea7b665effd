/*
 * Preview of a clinical-record import: the sealed token, the original text, the patient and one
 * reviewable row per session block. Sessoes is never bound to stored records: the controller
 * clears it before confirming.
 */
using System.Collections.Generic;

namespace GalsaRen.Web.Models
{
    public class PreviaImportacaoProntuario
    {
        public string Token { get; set; } = string.Empty;
        public string TextoOriginal { get; set; } = string.Empty;
        public string PacienteNome { get; set; } = string.Empty;
        public List<RevisaoSessaoImportada> Linhas { get; set; } = new();
        public List<SessaoPreviaImportacao> Sessoes { get; set; } = new();
    }

    public class SessaoPreviaImportacao
    {
        public EvolucaoProntuario? Sessao { get; set; }
    }

    /// <summary>
    /// Numero, Data, Estimada and ConfirmarEstimativa come from the user; the other members are
    /// refilled from the token on every round trip.
    /// </summary>
    public class RevisaoSessaoImportada
    {
        public string Numero { get; set; } = string.Empty;
        public string Data { get; set; } = string.Empty;
        public string Conteudo { get; set; } = string.Empty;
        public string Aviso { get; set; } = string.Empty;
        public string DataDocumento { get; set; } = string.Empty;
        public string OrigemDocumento { get; set; } = string.Empty;
        public string Origem { get; set; } = string.Empty;
        public bool Estimada { get; set; }
        public bool ConfirmarEstimativa { get; set; }
    }
}
