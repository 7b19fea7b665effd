/*
 * One revision of a diagnostic classification: the state as JSON and the hash that links it to the
 * previous revision.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class HistoricoClassificacaoDiagnostica
    {
        public long Id { get; set; }
        public long RegistroId { get; set; }
        public RegistroClassificacaoDiagnostica Registro { get; set; } = null!;
        public int Revisao { get; set; }
        public string Operacao { get; set; } = string.Empty;
        public string EstadoJson { get; set; } = string.Empty;
        public DateTime RegistradoEmUtc { get; set; }
        public string RegistradoPor { get; set; } = string.Empty;
        public string HashAnterior { get; set; } = string.Empty;
        public string HashAtual { get; set; } = string.Empty;
    }
}
