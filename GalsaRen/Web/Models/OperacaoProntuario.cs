/*
 * Completed clinical-record operation kept by its key, so a repeated post returns the same result
 * (table as IdempotenciaProntuarioService.EstruturaSql).
 */
using System;

namespace GalsaRen.Web.Models
{
    public class OperacaoProntuario
    {
        public string Id { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public int PacienteId { get; set; }
        public string HashEntrada { get; set; } = string.Empty;
        public int EvolucaoId { get; set; }
        public int RecebimentoId { get; set; }
        public int NumeroSessao { get; set; }
        public bool Recebido { get; set; }
        public DateTime ConcluidaEmUtc { get; set; }
    }
}
