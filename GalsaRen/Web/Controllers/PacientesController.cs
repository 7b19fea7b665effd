/*
 * Lists patients, creates them, edits them, and switches their active flag. Creating a patient
 * saves directly. Edits and activation changes go through SalvarProtegidoAsync. That method looks
 * up the patient's appointment ids. If there are any and the confirmation service is present, it
 * lets that service run the save and then refreshes tomorrow's summary. Warnings and errors reach
 * the next page through TempData.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Controllers;

public class PacientesController : Controller
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Optional; when null, every save below falls back to a plain SaveChangesAsync.
    /// </summary>
    private readonly ConfirmacoesAgendaService? _confirmacoes;

    public PacientesController(
        AppDbContext context,
        ConfirmacoesAgendaService? confirmacoes = null)
    {
        _context = context;
        _confirmacoes = confirmacoes;
    }

    public async Task<IActionResult> Index()
    {
        // Descending on a bool puts active patients (true) before inactive ones, each group sorted
        // by name.
        var pacientes = await _context.Pacientes
            .OrderByDescending(paciente => paciente.Ativo)
            .ThenBy(paciente => paciente.Nome)
            .ToListAsync();

        return View(pacientes);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Inativar(int id)
    {
        var paciente = await _context.Pacientes.FindAsync(id);

        if (paciente == null)
        {
            return NotFound();
        }

        // Only the flag changes here; SalvarProtegidoAsync's result is ignored, so the redirect to
        // Index happens even when it reports failure.
        paciente.Ativo = false;

        await SalvarProtegidoAsync(id);

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Reativar(int id)
    {
        var paciente = await _context.Pacientes.FindAsync(id);

        if (paciente == null)
        {
            return NotFound();
        }

        paciente.Ativo = true;

        await SalvarProtegidoAsync(id);

        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public IActionResult Criar()
    {
        return View(new Paciente());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Criar(Paciente paciente)
    {
        if (!ModelState.IsValid)
            return View(paciente);

        // Whatever Ativo value was posted, a new patient always starts active.
        paciente.Ativo = true;

        _context.Pacientes.Add(paciente);
        await _context.SaveChangesAsync();

        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Editar(int id)
    {
        var paciente = await _context.Pacientes.FindAsync(id);

        if (paciente == null)
            return NotFound();

        // Reutilizando a mesma view de criar!
        return View("Criar", paciente);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Editar(int id, Paciente paciente)
    {
        // The route id must match the posted Id, so one patient's form cannot overwrite another.
        if (id != paciente.Id) return NotFound();
        if (!ModelState.IsValid) return View("Criar", paciente);

        var pacienteDb = await _context.Pacientes.FindAsync(id);
        if (pacienteDb == null) return NotFound();

        // SetValues copies every posted property, Ativo included, so the stored flag is captured
        // first and restored after. Editing therefore never toggles activity.
        var manterAtivo = pacienteDb.Ativo;
        _context.Entry(pacienteDb).CurrentValues.SetValues(paciente);
        pacienteDb.Ativo = manterAtivo;

        // On failure the user returns to the edit form, where TempData["Erro"] is shown.
        if (!await SalvarProtegidoAsync(id))
            return RedirectToAction(nameof(Editar), new { id });

        return RedirectToAction(nameof(Index));
    }

    private async Task<bool> SalvarProtegidoAsync(int pacienteId)
    {
        try
        {
            // Only the ids of this patient's appointments are needed, so nothing is tracked.
            var ids = await _context.Agendamentos
                .AsNoTracking()
                .Where(x => x.PacienteId == pacienteId)
                .Select(x => x.Id)
                .ToArrayAsync();

            // With no appointments there is nothing to protect, and the tracked changes are saved
            // directly.
            if (_confirmacoes == null || ids.Length == 0)
            {
                await _context.SaveChangesAsync();
                return true;
            }

            // The save is passed as a callback, so the service decides when it runs. A non-null
            // return is a warning for the user.
            var aviso = await _confirmacoes.AlterarAsync(
                ids,
                async () => await _context.SaveChangesAsync(),
                HttpContext.RequestAborted);

            if (aviso != null)
                TempData["Aviso"] = aviso;

            if (_confirmacoes != null && ids.Length > 0)
            {
                try
                {
                    // A failure here keeps the result true and replaces any earlier warning,
                    // because the patient is already stored.
                    await _confirmacoes.AtualizarResumoAmanhaAsync(
                        HttpContext.RequestAborted);
                }
                catch (Exception ex) when (
                    ex is HttpRequestException
                    or OperationCanceledException
                    or InvalidOperationException)
                {
                    TempData["Aviso"] =
                        "Paciente gravado. O resumo WhatsApp aguardara sincronizacao segura; reabra a agenda quando a conexao voltar.";
                }
            }

            return true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException
            or OperationCanceledException
            or InvalidOperationException)
        {
            TempData["Erro"] =
                "Nao foi possivel proteger as confirmacoes pendentes. Verifique a conexao e tente novamente antes de alterar o paciente.";
            return false;
        }
    }
}
