/*
 * Local sign-in account: the holder's document, contacts, password hash and the last terms
 * acceptance.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class UsuarioAcesso
    {
        public int Id { get; set; }
        public string NomeUsuario { get; set; } = string.Empty;
        /// <summary>
        /// Holds a hash of the password rather than the password itself.
        /// </summary>
        public string SenhaHash { get; set; } = string.Empty;
        /// <summary>
        /// Local clock time (DateTime.Now), unlike the UTC columns of other tables.
        /// </summary>
        public DateTime CriadoEm { get; set; } = DateTime.Now;
        public string CpfCnpj { get; set; } = string.Empty;
        public string Crp { get; set; } = string.Empty;
        public string NomeRazaoSocial { get; set; } = string.Empty;
        public string Celular { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public bool EmailVerificado { get; set; }
        /// <summary>
        /// The three terms fields are null while no acceptance is recorded; together they describe
        /// only the last acceptance: when, which version and from which IP.
        /// </summary>
        public DateTime? TermosAceitosEm { get; set; }
        public string? TermosVersaoAceita { get; set; }
        public string? TermosAceitosIp { get; set; }
    }
}
