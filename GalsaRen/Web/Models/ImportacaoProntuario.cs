/*
 * Completed clinical-record import with the sessions it wrote as JSON (table as
 * ImportacaoProntuarioService.EstruturaSql).
 */
using System;

namespace GalsaRen.Web.Models
{
    public class ImportacaoProntuario
    {
        public string Id { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public int PacienteId { get; set; }
        public string HashDocumento { get; set; } = string.Empty;
        public string HashEntrada { get; set; } = string.Empty;
        public string ResultadoJson { get; set; } = string.Empty;
        public DateTime ConcluidaEmUtc { get; set; }
    }
}
