/*
 * Form of the psychologist registration screen; optional members are nullable so the form binds
 * blank fields and Salvar validates them itself.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class PsicologoForm
    {
        public int Id { get; set; }
        public string? Documento { get; set; }
        public string? Nome { get; set; }
        public string? Crp { get; set; }
        public string? Telefone1 { get; set; }
        public string? Telefone2 { get; set; }
        public string? Email { get; set; }
        public string? LembreteSenha { get; set; }
        public string? Senha { get; set; }
        public string? ConfirmarSenha { get; set; }
        public bool EmailJaVerificado { get; set; }
        public DateTime? ValidadeCopia { get; set; }
        public string ChaveAcesso { get; set; } = string.Empty;
    }
}
