/*
 * Psychologist registered in the practice; the table is created by Program with the same columns.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class Psicologo
    {
        public int Id { get; set; }
        public string Documento { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public string Crp { get; set; } = string.Empty;
        public string Telefone1 { get; set; } = string.Empty;
        public bool Telefone1Verificado { get; set; }
        public string? Telefone2 { get; set; }
        public string Email { get; set; } = string.Empty;
        public string SenhaHash { get; set; } = string.Empty;
        public string? LembreteSenha { get; set; }
        public DateTime CriadoEm { get; set; } = DateTime.Now;
    }
}
