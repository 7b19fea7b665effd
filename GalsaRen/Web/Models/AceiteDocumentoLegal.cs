/*
 * Entity for one acceptance of a legal document by a user: the document, its versions, a content
 * hash stored next to the content itself, a seal, evidence, UTC acceptance time and a Teste flag.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class AceiteDocumentoLegal
    {
        public string Id { get; set; } = "";
        public string IdentidadeHash { get; set; } = "";
        public int UsuarioId { get; set; }
        public string Documento { get; set; } = "";
        public string Versao { get; set; } = "";
        public string VersaoMaterial { get; set; } = "";
        public string HashConteudo { get; set; } = "";
        public string Conteudo { get; set; } = "";
        public string Selo { get; set; } = "";
        public string Evidencia { get; set; } = "";
        public DateTime AceitoUtc { get; set; }
        public bool Teste { get; set; }

        public AceiteDocumentoLegal() { }
    }
}
