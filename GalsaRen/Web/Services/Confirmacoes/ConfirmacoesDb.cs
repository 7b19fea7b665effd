/*
 * Defines an Entity Framework Core context over six tables: paid confirmation cycles,
 * per-appointment requests, incoming events, daily reports, daily agenda snapshots and simulated
 * receipts. Rows point at each other only through plain columns such as CicloId and MensagemId.
 * There are no navigation properties, so no relationships are declared. The duplicate rules live
 * in unique indexes in OnModelCreating, so a duplicate row fails when it is saved rather than
 * being merged.
 */
using GalsaRen.Contratos;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace GalsaRen.Web.Services.Confirmacoes;

public sealed class ConfirmacoesDbContext(DbContextOptions<ConfirmacoesDbContext> options) : DbContext(options)
{
    public DbSet<CicloConfirmacoes> Ciclos => Set<CicloConfirmacoes>();
    public DbSet<SolicitacaoConfirmacao> Solicitacoes => Set<SolicitacaoConfirmacao>();
    public DbSet<EventoConfirmacao> Eventos => Set<EventoConfirmacao>();
    public DbSet<RelatorioConfirmacoes> Relatorios => Set<RelatorioConfirmacoes>();
    public DbSet<AgendaConfirmacoesSnapshot> Agendas => Set<AgendaConfirmacoesSnapshot>();
    public DbSet<ReciboTransporteSimulado> Recibos => Set<ReciboTransporteSimulado>();

    protected override void OnModelCreating(ModelBuilder m)
    {
        // Allows one report per licence per reference date, whatever its Instalacao, so a second
        // report for the same licence and day fails on save.
        m.Entity<RelatorioConfirmacoes>().HasIndex(x => new { x.Licenca, x.DataReferencia }).IsUnique();
        // Unlike reports, snapshots are keyed per installation, so each installation under a
        // licence keeps its own snapshot per date.
        m.Entity<AgendaConfirmacoesSnapshot>().HasIndex(x => new { x.Licenca, x.Instalacao, x.DataReferencia }).IsUnique();
        m.Entity<ReciboTransporteSimulado>().HasKey(x => x.Id);
        // Each payment can back at most one cycle, so recording the same PagamentoId twice is
        // rejected.
        m.Entity<CicloConfirmacoes>().HasIndex(x => x.PagamentoId).IsUnique();
        // The five columns together identify one appointment slot for one patient, so the same
        // request cannot be stored twice even if it is submitted again.
        m.Entity<SolicitacaoConfirmacao>().HasIndex(x => new { x.Licenca, x.Instalacao, x.AgendamentoId, x.PacienteId, x.DataHora }).IsUnique();
        // Rejects an incoming event whose OrigemId was already stored, which makes repeated
        // delivery of the same event fail instead of duplicating it.
        m.Entity<EventoConfirmacao>().HasIndex(x => x.OrigemId).IsUnique();
    }
}
public sealed class CicloConfirmacoes
{
    public int Id { get; set; }
    public string Licenca { get; set; } = ""; public string PagamentoId { get; set; } = "";
    public PlanoConfirmacoes Plano { get; set; }
    /// <summary>
    /// Amounts are whole cents, so for example 4990 means 49.90.
    /// </summary>
    public int ValorCentavos { get; set; }
    public DateTime ConfirmadoUtc { get; set; } public DateTime ValidoAteUtc { get; set; }
}
public sealed class SolicitacaoConfirmacao
{
    public Guid Id { get; set; }
    public string Licenca { get; set; } = "";
    public string Instalacao { get; set; } = "";
    public int CicloId { get; set; }
    public int AgendamentoId { get; set; }
    public int PacienteId { get; set; }
    public DateTime DataHora { get; set; }
    public EstadoConfirmacao Estado { get; set; }
    public EstadoUnidade Unidade { get; set; }
    public string TelefoneProtegido { get; set; } = "";
    public string? MensagemId { get; set; }
    public string? Falha { get; set; }
}
public sealed class EventoConfirmacao
{
    public long Id { get; set; }
    public string Licenca { get; set; } = "";
    public string Instalacao { get; set; } = "";
    public string? OrigemId { get; set; }
    public string Conteudo { get; set; } = "";
}
public sealed class RelatorioConfirmacoes
{
    public Guid Id { get; set; }
    public DateOnly DataReferencia { get; set; }
    public string Licenca { get; set; } = ""; public string Instalacao { get; set; } = "";
    public int CicloId { get; set; }
    public EstadoUnidade Unidade { get; set; }
    public EstadoConfirmacao Estado { get; set; }
    public string Conteudo { get; set; } = ""; public string? MensagemId { get; set; }
    public string TelefoneProtegido { get; set; } = "";
}
public sealed class AgendaConfirmacoesSnapshot
{
    public int Id { get; set; }
    public string Licenca { get; set; } = "";
    public string Instalacao { get; set; } = "";
    public DateOnly DataReferencia { get; set; }
    /// <summary>
    /// Defaults to the JSON text of an empty array rather than an empty string.
    /// </summary>
    public string Ocorrencias { get; set; } = "[]";
}
public sealed class ReciboTransporteSimulado { public Guid Id { get; set; } public string MensagemId { get; set; } = ""; }
