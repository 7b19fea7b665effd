/*
 * Supervision note attached to one session of a patient's clinical record.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class SupervisaoProntuario
    {
        public int Id { get; set; }
        public int PacienteId { get; set; }
        public Paciente? Paciente { get; set; }
        public int SessaoReferenciaId { get; set; }
        public EvolucaoProntuario? SessaoReferencia { get; set; }
        public string Observacoes { get; set; } = string.Empty;
        public DateTime CriadoEm { get; set; } = DateTime.Now;
    }
}
