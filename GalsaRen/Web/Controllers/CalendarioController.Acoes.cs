/*
 * Handles the calendar's edit and clear actions, both of which end in Salvar. Salvar validates the
 * slot, works out which occurrence of a series is being changed, and hands the change to
 * HistoricoAgendaService through SalvarProtegidoAsync. Excluir is a save of type Livre on the
 * chosen occurrence. A successful save refreshes tomorrow's summary, and every path redirects to
 * the week being viewed.
 */
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace GalsaRen.Web.Controllers;

public partial class CalendarioController
{
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Salvar(
        int? id, DateTime dataHora, string tipo, int? pacienteId, string? observacao,
        DateTime? inicio = null, string alcance = "Serie", DateTime? ocorrencia = null)
    {
        var semana = ObterInicioSemana(inicio ?? dataHora);
        // Only the four known types are accepted. The slot must also pass HorarioPermitido and
        // start exactly on the hour. Any failure redirects with an error before the database is
        // read.
        if (!ModelState.IsValid || observacao?.Length > 300 ||
            !new[] { "Livre", "Presencial", "Online", "Indisponivel" }.Contains(tipo) ||
            !ResumoAgenda.HorarioPermitido(dataHora) || dataHora.Minute != 0 || dataHora.Second != 0)
        {
            TempData["Erro"] = "Confira o tipo, o horário e a observação (até 300 caracteres).";
            return RedirectToAction(nameof(Index), new { inicio = semana.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        }
        // Loaded untracked, only to read the stored date and time; the actual change is made by
        // HistoricoAgendaService.
        var atual = id.HasValue ? await _context.Agendamentos.AsNoTracking()
            .SingleOrDefaultAsync(a => a.Id == id) : null;
        if (id.HasValue && atual is null)
        {
            TempData["Erro"] = "O horário não está mais disponível. Reabra a agenda.";
            return RedirectToAction(nameof(Index), new { inicio = semana.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        }
        // An explicit occurrence always wins. Otherwise a series edit opened from a week view
        // projects the stored slot onto that week. The offset counts Monday as 0 and Sunday as 6,
        // so a Wednesday slot gives (3 + 6) % 7 = 2 days after semana, at its stored time of day.
        var origem = ocorrencia ?? (atual is null || alcance != "Serie" || !inicio.HasValue
            ? dataHora : semana.AddDays(((int)atual.DataHora.DayOfWeek + 6) % 7).Add(atual.DataHora.TimeOfDay));
        // When the form kept the stored date, the submitted time is moved onto the resolved
        // occurrence date, so the change starts from the week being viewed.
        if (atual is not null && !ocorrencia.HasValue && dataHora.Date == atual.DataHora.Date)
            dataHora = origem.Date.Add(dataHora.TimeOfDay);
        var salvou = await SalvarProtegidoAsync(id ?? 0, () => HistoricoAgendaService.AlterarAsync(
            _context, id, origem, dataHora, tipo, pacienteId, observacao, alcance));
        if (salvou)
        {
            // Runs only after a successful save. Failures inside it produce only a warning.
            await AtualizarResumoSeguroAsync();
            TempData["Sucesso"] = alcance == "Ocorrencia"
                ? "Ocorrência atualizada; a série e o histórico foram preservados."
                : "Agenda atualizada a partir da ocorrência escolhida, respeitando as próximas vigências e exceções já registradas. O histórico foi preservado.";
        }
        return RedirectToAction(nameof(Index), new { inicio = semana.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Excluir(int id, DateTime inicio, DateTime? ocorrencia = null, string alcance = "Serie")
    {
        var atual = await _context.Agendamentos.AsNoTracking()
            .SingleOrDefaultAsync(a => a.Id == id);
        if (atual is null)
            return RedirectToAction(nameof(Index), new
            {
                inicio = ObterInicioSemana(inicio).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        // Passing dia as both the new time and the occurrence makes Salvar skip its own projection
        // and date adjustment.
        var dia = ocorrencia ?? ObterInicioSemana(inicio)
            .AddDays(((int)atual.DataHora.DayOfWeek + 6) % 7).Add(atual.DataHora.TimeOfDay);
        return await Salvar(id, dia, "Livre", null, null, inicio, alcance, dia);
    }

    /// <summary>
    /// Runs the save through the confirmations service, which protects pending confirmations of
    /// the slot (or, for a new slot, of the agenda). A refusal of the agenda rules shows its own
    /// message; a failure to protect the confirmations shows a retry message. Both return false.
    /// </summary>
    private async Task<bool> SalvarProtegidoAsync(int id, Func<Task> salvar)
    {
        try
        {
            if (_confirmacoes is null)
            {
                await salvar();
                return true;
            }
            var aviso = await _confirmacoes.AlterarAsync(
                id > 0 ? [id] : [], salvar, HttpContext.RequestAborted, protegerCriacao: id == 0);
            if (aviso != null)
                TempData["Aviso"] = aviso;
            return true;
        }
        catch (AgendaHistoricaException ex)
        {
            TempData["Erro"] = ex.Message;
            return false;
        }
        catch (Exception ex) when (
            ex is HttpRequestException
            or OperationCanceledException
            or InvalidOperationException)
        {
            TempData["Erro"] =
                "Nao foi possivel proteger as confirmacoes pendentes. Verifique a conexao e tente novamente antes de alterar a agenda.";
            return false;
        }
    }

    private async Task AtualizarResumoSeguroAsync()
    {
        // Does nothing when confirmations are not configured. The listed errors become a warning
        // because the agenda change is already saved.
        if (_confirmacoes is null) return;
        try
        {
            await _confirmacoes.AtualizarResumoAmanhaAsync(HttpContext.RequestAborted);
            ViewBag.ContatosAutorizaveis = await _confirmacoes.PrepararConsentimentosAsync(HttpContext.RequestAborted);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            TempData["Aviso"] = "Agenda gravada. O resumo WhatsApp aguardara sincronizacao segura; reabra a agenda quando a conexao voltar.";
        }
    }

    private static DateTime ObterInicioSemana(DateTime data) => ResumoAgenda.InicioSemana(data);
}
