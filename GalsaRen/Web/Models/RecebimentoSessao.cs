/*
 * Payment record of one session: its value and whether it was received.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class RecebimentoSessao
    {
        public int Id { get; set; }
        public int PacienteId { get; set; }
        public Paciente? Paciente { get; set; }
        /// <summary>
        /// Ties the payment to the clinical-record entry whose session it charges.
        /// </summary>
        public int EvolucaoProntuarioId { get; set; }
        public EvolucaoProntuario? EvolucaoProntuario { get; set; }
        public DateTime DataSessao { get; set; }
        public int NumeroSessao { get; set; }
        /// <summary>
        /// Decimal, like Paciente.ValorSessao, so sums of received and pending values stay exact in
        /// base ten.
        /// </summary>
        public decimal Valor { get; set; }
        public bool Recebido { get; set; }
        public DateTime CriadoEm { get; set; } = DateTime.Now;
    }
}
