/*
 * Licence installed on this machine, as last confirmed by the licence server.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class LicencaLocal
    {
        public int Id { get; set; }
        public string CpfCnpj { get; set; } = string.Empty;
        public string NomeTitular { get; set; } = string.Empty;
        public string Chave { get; set; } = string.Empty;
        /// <summary>
        /// Tipo and ValidoAte decide LicencaMiddleware.DestinoAsync: a licence not typed PERMANENTE
        /// whose ValidoAte is at or before local DateTime.Now goes to payment; a null ValidoAte or
        /// a PERMANENTE type goes to activation.
        /// </summary>
        public string Tipo { get; set; } = string.Empty;
        public string Situacao { get; set; } = string.Empty;
        public DateTime? ValidoAte { get; set; }
        public DateTime? UltimaValidacao { get; set; }
        public DateTime? UltimaTentativaValidacao { get; set; }
        public string Assinatura { get; set; } = string.Empty;
    }
}
