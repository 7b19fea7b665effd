/*
 * View model for the session-payment screen: pending and received sessions, monthly summaries, a
 * twelve-month series of completed sessions and current-month paid and receivable counts.
 * SessoesCorridas maps a record id to a running session number.
 */
using System.Collections.Generic;

namespace GalsaRen.Web.Models
{
    public class ControleRecebimentosViewModel
    {
        /// <summary>
        /// Looks up the number by the receipt's EvolucaoProntuarioId; any receipt without an entry,
        /// including every receipt when the map is left empty, shows an em dash.
        /// </summary>
        public string SessaoCorrida(RecebimentoSessao recebimento)
        {
            return SessoesCorridas.TryGetValue(recebimento.EvolucaoProntuarioId, out long numero)
                ? numero.ToString()
                : "—";
        }

        public System.DateTime MesReferencia { get; set; }
        public System.DateTime MesReferenciaPizza { get; set; }
        public int SessoesRealizadasPagasMesAtual { get; set; }
        public int SessoesRealizadasAReceberMesAtual { get; set; }

        public IReadOnlyDictionary<int, long> SessoesCorridas { get; set; } = new Dictionary<int, long>();

        public List<RecebimentoSessao> Pendentes { get; set; } = new();
        public List<RecebimentoSessao> Recebidos { get; set; } = new();
        public List<ResumoRecebimentoMensal> ResumoMensal { get; set; } = new();
        public List<ResumoSessoesRealizadasMes> SessoesRealizadasUltimos12Meses { get; set; } = new();
    }

    public class ResumoSessoesRealizadasMes
    {
        public System.DateTime Mes { get; set; }
        public int Quantidade { get; set; }
        public decimal ValorTotal { get; set; }
    }
}
