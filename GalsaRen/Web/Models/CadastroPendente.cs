/*
 * Pending sign-up record holding the holder's name, CRP, contact details, a password hash and a
 * salted hash of an email code, plus UTC creation and expiry times and a count of attempts.
 */
using System;

namespace GalsaRen.Web.Models
{
    public sealed class CadastroPendente
    {
        public Guid Id { get; set; }

        public string Documento { get; set; } = string.Empty;

        public string NomeTitular { get; set; } = string.Empty;

        public string Crp { get; set; } = string.Empty;

        public string Telefone { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string SenhaHash { get; set; } = string.Empty;

        public string CodigoEmailHash { get; set; } = string.Empty;

        public string CodigoSalt { get; set; } = string.Empty;

        public DateTime CriadoEmUtc { get; set; }

        public DateTime ExpiraEmUtc { get; set; }

        public int Tentativas { get; set; }
    }
}
