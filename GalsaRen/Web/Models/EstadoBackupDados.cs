/*
 * Single row (Id 1) whose revision and time move on every effective change of the data.
 */
using System;

namespace GalsaRen.Web.Models
{
    public class EstadoBackupDados
    {
        public int Id { get; set; }
        public DateTime AlteradoEmUtc { get; set; }
        public int Revisao { get; set; }
    }
}
