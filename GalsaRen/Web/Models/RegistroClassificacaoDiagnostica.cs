/*
 * Diagnostic classification (ICD-11) of a patient, with an optimistic version and the head of its
 * hash-chained history.
 */
using System;
using System.Collections.Generic;

namespace GalsaRen.Web.Models
{
    public class RegistroClassificacaoDiagnostica
    {
        public long Id { get; set; }
        public int PacienteId { get; set; }
        public Paciente? Paciente { get; set; }
        public string CatalogoVersao { get; set; } = string.Empty;
        public string Codigo { get; set; } = string.Empty;
        public string TituloOficial { get; set; } = string.Empty;
        public string IdiomaTitulo { get; set; } = string.Empty;
        public string UriOficial { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string? ReferenciaDsmLivre { get; set; }
        public string? FundamentacaoClinica { get; set; }
        public DateOnly DataRegistro { get; set; }
        public DateTime CriadoEmUtc { get; set; }
        public string CriadoPor { get; set; } = string.Empty;
        public DateTime AtualizadoEmUtc { get; set; }
        public string AtualizadoPor { get; set; } = string.Empty;
        /// <summary>
        /// Excluido with ExcluidoEmUtc marks removal while the row and its history stay.
        /// </summary>
        public bool Excluido { get; set; }
        public DateTime? ExcluidoEmUtc { get; set; }
        public int VersaoConcorrencia { get; set; }
        /// <summary>
        /// Equals the HashAtual of the newest Historico revision, whose HashAnterior in turn holds
        /// the previous revision's hash.
        /// </summary>
        public string HashHistoricoAtual { get; set; } = string.Empty;
        public ICollection<HistoricoClassificacaoDiagnostica> Historico { get; set; } = new List<HistoricoClassificacaoDiagnostica>();
    }
}
