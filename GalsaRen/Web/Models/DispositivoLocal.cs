/*
 * Identifier of this installation, created once.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class DispositivoLocal
    {
        public int Id { get; set; }
        public string IdDispositivo { get; set; } = string.Empty;
        public DateTime CriadoEm { get; set; } = DateTime.Now;
    }
}
