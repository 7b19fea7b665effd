/*
 * Builds a Monday-to-Friday grid of hourly slots for the week containing a given date and matches
 * each slot to at most one appointment. The constructor moves the date back to Monday, walks hours
 * in the outer loop and days in the inner loop, so Horarios is ordered hour by hour, and calls
 * Ocorrencia for each slot; the counters recompute from Horarios on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaRen.Web.Models;

namespace GalsaRen.Web.Services
{
    public sealed record HorarioAgenda(DateTime DataHora, Agendamento? Agendamento)
    {
        /// <summary>
        /// Only Online and Presencial count as consultations; Indisponivel and other types do not.
        /// </summary>
        public bool Consulta => Agendamento?.Tipo is "Online" or "Presencial";
    }

    public sealed class ResumoAgenda
    {
        public const int DiasAtendimento = 5;
        public const int PrimeiraHora = 8;
        public const int UltimaHora = 20;

        public DateTime Inicio { get; }
        public IReadOnlyList<HorarioAgenda> Horarios { get; }
        /// <summary>
        /// Counts distinct patient ids; consultations without a patient id are dropped.
        /// </summary>
        public int Pacientes => Horarios
            .Where(h => h.Consulta)
            .Select(h => h.Agendamento!.PacienteId)
            .Where(id => id.HasValue)
            .Distinct().Count();
        public int Online => Horarios.Count(h => h.Consulta && h.Agendamento!.Tipo == "Online");
        public int Presenciais => Horarios.Count(h => h.Consulta && h.Agendamento!.Tipo == "Presencial");
        public int Indisponiveis => Horarios.Count(h => h.Agendamento?.Tipo == "Indisponivel");
        public int Livres => Horarios.Count(h => h.Agendamento is null);

        public ResumoAgenda(DateTime inicio, IEnumerable<Agendamento> agendamentos)
        {
            Inicio = InicioSemana(inicio);
            var registros = agendamentos.ToList();
            var itens = new List<HorarioAgenda>();

            // UltimaHora is inclusive, so 13 hours by 5 days gives 65 slots.
            for (var hora = PrimeiraHora; hora <= UltimaHora; hora++)
            {
                for (var dia = 0; dia < DiasAtendimento; dia++)
                {
                    var data = Inicio.AddDays(dia).AddHours(hora);
                    var agendamento = Ocorrencia(registros, data);
                    // Free and cancelled entries become empty slots, so they count in Livres.
                    if (agendamento?.Tipo is "Livre" or "Cancelado" or "Cancelada")
                        agendamento = null;
                    itens.Add(new HorarioAgenda(data, agendamento));
                }
            }

            Horarios = itens;
        }

        /// <summary>
        /// Matches the same weekday, hour and minute, from the entry's start up to but excluding
        /// VigenteAte; one-off entries win, then the latest start, then the highest Id.
        /// </summary>
        public static Agendamento? Ocorrencia(IEnumerable<Agendamento> registros, DateTime data) => registros
            .Where(a => a.DataHora <= data
                        && (a.VigenteAte is null || data < a.VigenteAte.Value)
                        && (!a.OcorrenciaUnica || a.DataHora == data)
                        && a.DataHora.DayOfWeek == data.DayOfWeek
                        && a.DataHora.Hour == data.Hour && a.DataHora.Minute == data.Minute)
            .OrderByDescending(a => a.OcorrenciaUnica)
            .ThenByDescending(a => a.DataHora)
            .ThenByDescending(a => a.Id)
            .FirstOrDefault();

        public static DateTime InicioSemana(DateTime data)
        {
            var d = data.Date;
            // Sunday (0) maps to 6 and Monday (1) to 0; a Wednesday goes back 2 days.
            var diasDesdeSegunda = ((int)d.DayOfWeek + 6) % 7;
            return d.AddDays(-diasDesdeSegunda);
        }

        /// <summary>
        /// Minutes are ignored, so 20:30 still passes.
        /// </summary>
        public static bool HorarioPermitido(DateTime data) =>
            data.DayOfWeek is not DayOfWeek.Sunday and not DayOfWeek.Saturday
            && data.Hour >= PrimeiraHora && data.Hour <= UltimaHora;
    }
}
