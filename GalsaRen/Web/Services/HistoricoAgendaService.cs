/*
 * Reschedules, frees or blocks weekly agenda slots, either for one week or for the series from
 * that week on, by ending the old record's validity and inserting new Agendamento rows instead of
 * rewriting past ones. GarantirEstrutura must run first so the VigenteAte, OcorrenciaUnica and
 * RecorrenciaId columns exist. AlterarAsync loads every appointment, finds who holds a slot
 * through ResumoAgenda.Ocorrencia, validates the request, checks the destination with MesmoHorario
 * and Proximo, and writes inside one transaction. Any refusal throws AgendaHistoricaException with
 * a user-facing message and nothing is committed.
 */
using GalsaRen.Web.Data; using GalsaRen.Web.Models; using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public sealed class AgendaHistoricaException(string mensagem) : InvalidOperationException(mensagem);

public static class HistoricoAgendaService
{
    public static void GarantirEstrutura(AppDbContext db)
    {
        db.Database.ExecuteSqlRaw("DROP INDEX IF EXISTS IX_Agendamentos_DataHora;");
        if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('Agendamentos') WHERE name='VigenteAte'").Single() == 0)
            db.Database.ExecuteSqlRaw("ALTER TABLE Agendamentos ADD COLUMN VigenteAte TEXT NULL;");
        if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('Agendamentos') WHERE name='OcorrenciaUnica'").Single() == 0)
            db.Database.ExecuteSqlRaw("ALTER TABLE Agendamentos ADD COLUMN OcorrenciaUnica INTEGER NOT NULL DEFAULT 0;");
        if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('Agendamentos') WHERE name='RecorrenciaId'").Single() == 0)
            db.Database.ExecuteSqlRaw("ALTER TABLE Agendamentos ADD COLUMN RecorrenciaId INTEGER NULL;");
    }

    public static async Task AlterarAsync(AppDbContext db, int? id, DateTime origem, DateTime destino, string tipo, int? pacienteId, string? observacao, string alcance)
    {
        if (alcance is not ("Serie" or "Ocorrencia")) throw new AgendaHistoricaException("Escolha uma ocorrência ou a série futura.");
        // Both times must pass ResumoAgenda.HorarioPermitido and fall exactly on the hour, so
        // 14:30 is refused.
        if (!ResumoAgenda.HorarioPermitido(origem) || !ResumoAgenda.HorarioPermitido(destino) || origem.Minute != 0 || destino.Minute != 0 || origem.Second != 0 || destino.Second != 0)
            throw new AgendaHistoricaException("Horário inválido para a agenda.");
        // Freeing or blocking with Livre always acts on the selected slot itself and never moves
        // it.
        if (tipo == "Livre" && destino != origem) throw new AgendaHistoricaException("Para liberar ou encerrar, mantenha o horário selecionado. Para mover a consulta, escolha a modalidade e o novo horário.");
        // Every read and write below runs inside this transaction, and CommitAsync is reached only
        // after all checks pass.
        await using var tx = await NumeracaoIndividualSessoesService.IniciarAsync(db);
        var todas = await db.Agendamentos.ToListAsync();
        // atual is whoever holds origem now; raiz is the series the new rows join, null when
        // nothing is being edited or the original has no series yet.
        Agendamento? original = id is null ? null : todas.SingleOrDefault(a => a.Id == id); var atual = ResumoAgenda.Ocorrencia(todas, origem); var raiz = original?.RecorrenciaId ?? original?.Id;
        // Rejects a stale screen: the given id must still be the occupant of origem.
        if (id is not null && (original is null || atual?.Id != id)) throw new AgendaHistoricaException("Este horário mudou. Reabra a agenda antes de salvar.");
        if (id is null && atual is not null && atual.Tipo is not ("Livre" or "Cancelado" or "Cancelada")) throw new AgendaHistoricaException("Este horário já está ocupado. Reabra a agenda.");
        Paciente? pac = null;
        if (tipo is not ("Livre" or "Indisponivel"))
        {
            pac = await db.Pacientes.SingleOrDefaultAsync(p => p.Id == pacienteId);
            if (pac is null) throw new AgendaHistoricaException("O paciente selecionado não está disponível.");
            // Booking an inactive patient reactivates them, and the change is saved together with
            // the new rows.
            if (!pac.Ativo) pac.Ativo = true;
        }
        if ((original?.OcorrenciaUnica ?? false) && alcance != "Ocorrencia") throw new AgendaHistoricaException("Este horário é uma exceção. Edite somente esta ocorrência; para alterar a série, selecione uma ocorrência regular.");
        var unica = alcance == "Ocorrencia";
        // For one week the new rows end seven days later, so origem Monday 09:00 gives limite the
        // next Monday 09:00; for the series they inherit the original's end.
        DateTime? limite = unica ? origem.AddDays(7) : original?.VigenteAte;
        // seguinte is the nearest later regular, still-valid row on the same weekday and hour,
        // that is, a series taking over afterwards; the edited series is then capped before it.
        var seguinte = todas.Where(a => !a.OcorrenciaUnica && (a.VigenteAte is null || a.DataHora < a.VigenteAte.Value) && a.DataHora > origem && MesmoHorario(a.DataHora, origem)).OrderBy(a => a.DataHora).FirstOrDefault();
        // Ending a series is refused while any later Online or Presencial row of the same series,
        // or on the same weekday and hour, is still valid.
        if (!unica && tipo == "Livre" && todas.Any(a => a.DataHora > origem && (a.VigenteAte is null || a.DataHora < a.VigenteAte.Value) && ((raiz is not null && a.RecorrenciaId == raiz) || MesmoHorario(a.DataHora, origem)) && a.Tipo is "Online" or "Presencial"))
            throw new AgendaHistoricaException("Há vigências ou consultas isoladas futuras neste horário. Revise essas marcações antes de encerrar a série; nenhuma alteração foi gravada.");
        if (!unica && seguinte is not null && (limite is null || seguinte.DataHora < limite)) limite = seguinte.DataHora;
        // Together with the next check, destino must lie between origem's date and limite, so a
        // move stays inside the period being edited.
        if (destino.Date < origem.Date) throw new AgendaHistoricaException("A nova data não pode anteceder a data de vigência selecionada.");
        if (limite is not null && destino >= limite.Value) throw new AgendaHistoricaException("A nova data ultrapassa a vigência selecionada. Reabra a semana desejada.");
        if (destino != origem && tipo != "Livre")
        {
            // Weeks to check are destino plus the start and end of every row on destino's weekday
            // and hour, each moved forward by Proximo and kept only inside [destino, limite), so
            // any series or exception beginning or ending there is caught.
            var ocupados = todas.Where(a => MesmoHorario(a.DataHora, destino)).SelectMany(a => new[] { a.DataHora, a.VigenteAte ?? destino }).Append(destino)
                .Select(d => Proximo(d, destino)).Where(d => d >= destino && (limite is null || d < limite)).Distinct();
            foreach (var d in ocupados)
            {
                var o = ResumoAgenda.Ocorrencia(todas, d);
                // The record being edited and free or cancelled rows do not count as conflicts.
                if (o is not null && o.Id != id && o.Tipo is not ("Livre" or "Cancelado" or "Cancelada"))
                    throw new AgendaHistoricaException("O horário de destino possui uma ocupação ou bloqueio. Nenhuma alteração foi gravada.");
            }
        }
        // The series version ends at origem, leaving the weeks before it unchanged.
        if (original is not null && !unica) original.VigenteAte = origem;
        var novas = new List<Agendamento>();
        void Nova(DateTime data, string t, int? paciente, string? obs)
        {
            var item = new Agendamento { DataHora = data, Tipo = t, PacienteId = paciente, Observacao = string.IsNullOrWhiteSpace(obs) ? null : obs.Trim(), VigenteAte = unica ? data.AddDays(7) : limite, OcorrenciaUnica = unica, RecorrenciaId = raiz, CriadoEm = DateTime.Now };
            novas.Add(item); db.Agendamentos.Add(item);
        }
        // A move leaves a Livre row at origem so the old slot reads as free from then on; the
        // destination row is always added last.
        if (destino != origem) Nova(origem, "Livre", null, null);
        Nova(destino, tipo, tipo is "Livre" or "Indisponivel" ? null : pacienteId, observacao);
        await db.SaveChangesAsync();
        // A brand-new series uses the destination row's Id as RecorrenciaId, which exists only
        // after the first save assigns Ids.
        if (raiz is null)
        {
            foreach (var nova in novas) nova.RecorrenciaId = novas[^1].Id;
            await db.SaveChangesAsync();
        }
        await tx.CommitAsync();
    }

    private static bool MesmoHorario(DateTime a, DateTime b) =>
        a.DayOfWeek == b.DayOfWeek && a.TimeOfDay == b.TimeOfDay;

    /// <summary>
    /// Returns the first instant at or after desde on horario's weekday and time; the offset counts
    /// Monday as 0, and when the computed Tuesday 14:00 is earlier than a desde of Wednesday 10:00,
    /// seven days are added.
    /// </summary>
    private static DateTime Proximo(DateTime desde, DateTime horario)
    { var data = ResumoAgenda.InicioSemana(desde).AddDays(((int)horario.DayOfWeek + 6) % 7).Add(horario.TimeOfDay); return data < desde ? data.AddDays(7) : data; }
}
