/*
 * Appointment entity with an optional patient, a required date-time and a required type of at most
 * 20 characters; CriadoEm defaults to local time, not UTC, and the recurrence id is a plain value
 * with no navigation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GalsaRen.Web.Models
{
    public class Agendamento
    {
        public int Id { get; set; }

        public int? PacienteId { get; set; }
        public Paciente? Paciente { get; set; }

        [Required]
        public DateTime DataHora { get; set; }

        [StringLength(300)]
        public string? Observacao { get; set; }

        [Required]
        [StringLength(20)]
        public string Tipo { get; set; } = string.Empty;

        public DateTime CriadoEm { get; set; } = DateTime.Now;
        public DateTime? VigenteAte { get; set; }
        public bool OcorrenciaUnica { get; set; }
        public int? RecorrenciaId { get; set; }
    }
}
