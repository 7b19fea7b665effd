/*
 * Month summary of one patient's received and pending session values.
 */
namespace GalsaRen.Web.Models
{
    public class ResumoRecebimentoMensal
    {
        public int PacienteId { get; set; }
        public string NomePaciente { get; set; } = string.Empty;
        public decimal TotalRecebido { get; set; }
        public decimal TotalPendente { get; set; }
    }
}
