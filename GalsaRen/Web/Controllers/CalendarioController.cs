/*
 * Serves the weekly calendar page and the WhatsApp confirmation actions. Index takes today from
 * the central service's clock when an HTTP central is configured, otherwise from the local date.
 * It then loads slots and patients and, if confirmations are enabled, puts tomorrow's summary,
 * consents, allowance and request list into ViewBag. The POST actions forward time zone reviews
 * and confirmation requests to the central and always redirect to Index with a message in
 * TempData. A null confirmations service disables every confirmation feature, while the calendar
 * keeps working.
 */
using GalsaRen.Contratos;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace GalsaRen.Web.Controllers;

public partial class CalendarioController(
    AppDbContext context, ConfirmacoesAgendaService? confirmacoes = null) : Controller
{
    private readonly AppDbContext _context = context;
    private readonly ConfirmacoesAgendaService? _confirmacoes = confirmacoes;

    [HttpGet]
    public async Task<IActionResult> Index(DateTime? inicio)
    {
        DateTime? hojeAgenda = null;
        // Only an HTTP central supplies a reference clock. When it reports both a zone and a UTC
        // time, today is the central's time converted into its zone, so the default week follows
        // that zone instead of the server's.
        if (_confirmacoes?.Central is CentralConfirmacoesHttp centralHorario)
        {
            try
            {
                var estado = await centralHorario.EstadoAgendaAsync(HttpContext.RequestAborted);
                ViewBag.FusoAgenda = estado.Fuso;
                if (estado.Fuso is not null && estado.AgoraUtc is not null)
                {
                    var agora = TimeZoneInfo.ConvertTime(centralHorario.AgoraCentral, centralHorario.FusoHorario);
                    hojeAgenda = agora.Date;
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or OperationCanceledException or InvalidOperationException)
            {
                // On failure hojeAgenda stays null, and the week falls back to DateTime.Today
                // below.
                ViewBag.ConfirmacoesAviso =
                    "Referencia central de horario indisponivel. Confirmacoes oficiais exigem sincronizacao.";
            }
        }
        ViewBag.HojeAgenda = hojeAgenda;
        var inicioSemana = ObterInicioSemana(inicio ?? hojeAgenda ?? DateTime.Today);
        // The end is exclusive, so a week starting on day D covers D through D+4.
        var fimSemana = inicioSemana.AddDays(ResumoAgenda.DiasAtendimento);

        // There is no lower bound: every slot before the week's end is loaded, including earlier
        // weeks, and ResumoAgenda receives all of them.
        var agendamentos = await _context.Agendamentos
            .Include(agendamento => agendamento.Paciente)
            .Where(agendamento => agendamento.DataHora < fimSemana)
            .OrderBy(agendamento => agendamento.DataHora)
            .ToListAsync();

        // Active patients come first, then alphabetical order.
        var pacientes = await _context.Pacientes
            .OrderByDescending(paciente => paciente.Ativo)
            .ThenBy(paciente => paciente.Nome)
            .ToListAsync();

        ViewBag.ResumoAgenda = new ResumoAgenda(inicioSemana, agendamentos);
        ViewBag.InicioSemana = inicioSemana;
        ViewBag.Pacientes = pacientes;
        ViewBag.ConfirmacoesSimuladas = _confirmacoes?.Central is CentralConfirmacoesSimulada;
        ViewBag.ConfirmacoesCentrais = _confirmacoes?.Central is CentralConfirmacoesHttp;
        // The central state is fetched a second time here, independently of the first attempt. Any
        // listed failure leaves the remaining confirmation ViewBag entries unset and shows a
        // warning while the agenda still renders.
        if (_confirmacoes is not null)
            try
            {
                if (_confirmacoes.Central is CentralConfirmacoesHttp central)
                {
                    var estado = await central.EstadoAgendaAsync(HttpContext.RequestAborted);
                    ViewBag.FusoAgenda = estado.Fuso;
                }
                await _confirmacoes.AtualizarResumoAmanhaAsync(HttpContext.RequestAborted);
                ViewBag.ContatosAutorizaveis = await _confirmacoes.PrepararConsentimentosAsync(HttpContext.RequestAborted);
                ViewBag.FranquiaConfirmacoes = await _confirmacoes.Central.FranquiaAsync();
                ViewBag.Confirmacoes = await _confirmacoes.Central.ConsultarAsync();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                ViewBag.ConfirmacoesAviso = "Confirmações indisponíveis no momento. Sua agenda permanece acessível.";
            }

        return View(agendamentos);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RevisarFusoConfirmacao(Guid envio, bool confirmoFusoDasOcorrencias, DateTime? inicio)
    {
        // Only an HTTP central can review time zones. With a simulated or absent central the
        // request is rejected with 400.
        if (_confirmacoes?.Central is not CentralConfirmacoesHttp central)
            return BadRequest();
        try
        {
            // Wraps the single pending send in a one-item list together with the user's
            // confirmation flag.
            await central.RevisarFusoAsync(new RevisarFusoPendencias([envio], confirmoFusoDasOcorrencias),
                HttpContext.RequestAborted);
            TempData["Sucesso"] = "Pendencia revisada. Sessoes passadas ou com horario ambiguo nao serao enviadas.";
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            TempData["Erro"] = "Nao foi possivel revisar esta pendencia. Envios ja iniciados ou incertos nao podem ser reenviados por esta operacao.";
        }
        // A null inicio omits the route value, so Index falls back to the central's or the local
        // today.
        return RedirectToAction(nameof(Index), new { inicio = inicio?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfirmarFusoAgenda(string fuso, bool confirmoHorariosExistentes, DateTime? inicio)
    {
        if (_confirmacoes?.Central is not CentralConfirmacoesHttp central)
            return BadRequest();
        try
        {
            // Sends the typed zone identifier unchanged, with the user's acknowledgement about
            // existing times. The central decides whether it is accepted, and its rejections
            // surface as the caught exceptions.
            await central.ConfirmarFusoAsync(new ConfirmarFusoAgenda(fuso, confirmoHorariosExistentes),
                HttpContext.RequestAborted);
            TempData["Sucesso"] = "Fuso da agenda confirmado. Os horarios cadastrados nao foram alterados. Pendencias antigas exigem revisao.";
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            TempData["Erro"] = "Nao foi possivel confirmar o fuso. Verifique o identificador IANA e eventual divergencia com o relatorio autorizado.";
        }
        return RedirectToAction(nameof(Index), new { inicio = inicio?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfirmarAmanha(
        DateTime? inicio, bool consentimento = false, string[]? autorizacoes = null)
    {
        // Without a confirmations service nothing is requested, and the user gets an error
        // instead.
        if (_confirmacoes is null)
        {
            TempData["Erro"] = "Confirmações ainda não habilitadas. Nenhuma mensagem foi enviada.";
            return RedirectToAction(nameof(Index), new { inicio = inicio?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        }

        try
        {
            // consentimento and autorizacoes come straight from the form. The service decides
            // which of tomorrow's sessions qualify and returns counts of created, duplicate and
            // over-allowance requests.
            var resultado = await _confirmacoes.SolicitarAmanhaAsync(HttpContext.RequestAborted,
                consentimento, autorizacoes);
            // In simulated mode pending requests are processed at once, so their outcome is
            // visible on the next page load.
            if (_confirmacoes.Central is CentralConfirmacoesSimulada simulada)
                await simulada.EnviarPendentesSimuladosAsync(t: HttpContext.RequestAborted);
            // Zero in all three counts means no eligible session. The simulated wording is written
            // first and is replaced below when the central is HTTP.
            TempData["Sucesso"] = resultado.Criadas + resultado.Duplicadas + resultado.SemFranquia == 0
                ? "SIMULAÇÃO: nenhum atendimento elegível amanhã. Confira a agenda e os telefones. Nenhuma mensagem foi enviada."
                : $"SIMULAÇÃO: {resultado.Criadas} solicitações criadas; {resultado.Duplicadas} já existentes; {resultado.SemFranquia} sem franquia. Nenhum WhatsApp real foi enviado.";
            if (_confirmacoes.Central is CentralConfirmacoesHttp)
                TempData["Sucesso"] = $"{resultado.Criadas} solicitações registradas; {resultado.Duplicadas} já existentes; {resultado.SemFranquia} sem franquia. O envio será processado pelo servidor.";
        }
        catch (Exception exception) when (exception is HttpRequestException or ArgumentException or InvalidOperationException or TaskCanceledException)
        {
            // All listed failures end here, and the redirect below still returns to the chosen
            // week.
            TempData["Erro"] = "Não foi possível solicitar confirmações. Selecione os pacientes com autorização e revise novamente se o telefone ou a sessão mudou. Verifique sua conexão, a licença Profissional e a autorização de contato; tente novamente sem duplicar solicitações.";
        }

        return RedirectToAction(nameof(Index), new { inicio = inicio?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }
}
