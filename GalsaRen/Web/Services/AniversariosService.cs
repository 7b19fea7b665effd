/*
 * Loads patients from EF Core without tracking and copies only the id, name, birth date, mobile
 * number and active flag into new Paciente objects. It then hands them, with today's São Paulo
 * date, to AniversariosViewModel builders.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public sealed class AniversariosService(AppDbContext banco)
{
    // Aniversários usam sempre o horário de Brasília, sem depender de cultura.
    public static DateOnly Hoje => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "America/Sao_Paulo").DateTime);

    public async Task<AniversariosViewModel> ObterAsync(DateOnly? referencia = null, bool incluirInativos = false)
    {
        var hoje = Hoje;
        var dados = await banco.Pacientes.AsNoTracking()
            .Where(p => p.Nascimento != null && (p.Ativo || incluirInativos))
            .Select(p => new Paciente { Id = p.Id, Nome = p.Nome, Nascimento = p.Nascimento, Celular = p.Celular, Ativo = p.Ativo })
            .ToListAsync();
        // The reference date defaults to today, and today is still passed separately.
        return AniversariosViewModel.Montar(dados, hoje, referencia ?? hoje, incluirInativos);
    }

    public async Task<AniversariosViewModel> ObterTodosAsync()
    {
        // There is no filter here, so patients without a birth date and inactive patients are
        // included.
        var dados = await banco.Pacientes.AsNoTracking().Select(p => new Paciente { Id = p.Id, Nome = p.Nome, Nascimento = p.Nascimento, Celular = p.Celular, Ativo = p.Ativo }).ToListAsync();
        return AniversariosViewModel.MontarTodos(dados, Hoje);
    }

    public async Task<AniversariosViewModel> ObterLembretesAsync()
    {
        // Inactive patients are kept, and only a missing birth date excludes a patient.
        var dados = await banco.Pacientes.AsNoTracking().Where(p => p.Nascimento != null)
            .Select(p => new Paciente { Id = p.Id, Nome = p.Nome, Nascimento = p.Nascimento, Celular = p.Celular, Ativo = p.Ativo }).ToListAsync();
        return AniversariosViewModel.MontarLembretes(dados, Hoje);
    }
}
