/*
 * One clinical-record entry (session note) of a patient, numbered per patient. The content can be
 * erased while the row and its number stay.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class EvolucaoProntuario
    {
        public int Id { get; set; }
        public int PacienteId { get; set; }
        public Paciente? Paciente { get; set; }
        public int NumeroSessao { get; set; }
        public DateTime DataHora { get; set; }
        public string Evolucao { get; set; } = string.Empty;
        public DateTime CriadoEm { get; set; } = DateTime.Now;
        public bool ConteudoApagado { get; set; }
        public DateTime? ConteudoApagadoEm { get; set; }
    }
}
