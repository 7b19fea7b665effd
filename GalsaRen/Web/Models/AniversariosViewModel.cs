/*
 * Builds patient birthday lists. MontarTodos finds each patient's next birthday on or after today.
 * Montar lists birthdays in the Monday-to-Sunday week holding a reference date. MontarLembretes
 * keeps only MontarTodos entries within three days. Patients without a birth date are never listed
 * with a date, only MontarTodos reports them in SemNascimento, and every list is ordered by date
 * and then by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaRen.Web.Models
{
    public sealed record Aniversariante(int PacienteId, string Nome, DateOnly Data, int Idade, string? Telefone, bool Ativo);

    public sealed class AniversariosViewModel
    {
        public DateOnly Hoje { get; init; }
        public DateOnly InicioSemana { get; init; }

        /// <summary>Domingo da mesma semana.</summary>
        public DateOnly FimSemana => InicioSemana.AddDays(6);
        public bool IncluirInativos { get; init; }
        public List<Aniversariante> Pacientes { get; init; } = new();
        public List<Paciente> SemNascimento { get; init; } = new();
        /// <summary>
        /// Calcula o <em>próximo</em> aniversário de cada paciente a partir de hoje. Ordena por data.
        /// </summary>
        public static AniversariosViewModel MontarTodos(IEnumerable<Paciente> pacientes, DateOnly hoje)
        {
            List<Paciente> todos = pacientes.ToList();
            var lista = new List<Aniversariante>();
            foreach (var p in todos.Where(p => p.Nascimento.HasValue))
            {
                var n = p.Nascimento!.Value;
                DateOnly proximo = default;
                // Starts at the later of this year and the year after birth, so the birth date
                // itself never counts as an age-0 birthday; years lacking the day are skipped,
                // e.g. born 2000-02-29 with hoje 2025-03-01 gives 2028-02-29, age 28.
                for (int ano = Math.Max(hoje.Year, n.Year + 1); ano <= 9999; ano++)
                {
                    if (n.Day <= DateTime.DaysInMonth(ano, n.Month))
                    {
                        proximo = new DateOnly(ano, n.Month, n.Day);
                        // A date already past this year falls through to the next year: born
                        // 1990-05-10 with hoje 2025-06-01 gives 2026-05-10, age 36.
                        if (proximo >= hoje)
                        {
                            lista.Add(new Aniversariante(
                                p.Id,
                                p.Nome,
                                proximo,
                                ano - n.Year,
                                p.Celular,
                                p.Ativo));
                            break;
                        }
                    }
                }
            }

            // IncluirInativos is true because this path never filters on Ativo; InicioSemana stays
            // at its default.
            return new AniversariosViewModel
            {
                Hoje = hoje,
                IncluirInativos = true,
                Pacientes = lista.OrderBy(p => p.Data).ThenBy(p => p.Nome).ToList(),
                SemNascimento = todos
                    .Where(p => p.Nascimento is null)
                    .OrderBy(p => p.Nome)
                    .ToList()
            };
        }

        public static AniversariosViewModel Montar(
            IEnumerable<Paciente> pacientes,
            DateOnly hoje,
            DateOnly referencia,
            bool incluirInativos = false)
        {
            // Steps back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3) gives 2
            // days back.
            var inicio = referencia.AddDays(-(((int)referencia.DayOfWeek + 6) % 7));
            var lista = new List<Aniversariante>();
            foreach (var p in pacientes.Where(p => p.Ativo || incluirInativos).Where(p => p.Nascimento.HasValue))
            {
                var n = p.Nascimento!.Value;
                for (int i = 0; i < 7; i++)
                {
                    var dia = inicio.AddDays(i);
                    // Needs an exact month and day match, so a 29 February birthday appears only
                    // in weeks of leap years; dia > n drops the birth date itself.
                    if (dia.Month == n.Month && dia.Day == n.Day && dia > n)
                    {
                        lista.Add(new Aniversariante(
                            p.Id,
                            p.Nome,
                            dia,
                            dia.Year - n.Year,
                            p.Celular,
                            p.Ativo));
                    }
                }
            }

            return new AniversariosViewModel
            {
                Hoje = hoje,
                InicioSemana = inicio,
                IncluirInativos = incluirInativos,
                Pacientes = lista.OrderBy(p => p.Data).ThenBy(p => p.Nome).ToList()
            };
        }

        public static AniversariosViewModel MontarLembretes(IEnumerable<Paciente> pacientes, DateOnly hoje)
        {
            var completo = MontarTodos(pacientes, hoje);
            // MontarTodos yields only dates on or after hoje, so the kept gap is 0 to 3 days;
            // DayNumber spans month and year ends, so hoje 30 December keeps 2 January.
            return new AniversariosViewModel
            {
                Hoje = hoje,
                IncluirInativos = true,
                Pacientes = completo.Pacientes
                    .Where(p => p.Data.DayNumber - hoje.DayNumber <= 3)
                    .ToList()
            };
        }

        /// <summary>
        /// Counts entries dated exactly Hoje, which each builder sets.
        /// </summary>
        public int QuantidadeHoje => Pacientes.Count(p => p.Data == Hoje);
    }
}
