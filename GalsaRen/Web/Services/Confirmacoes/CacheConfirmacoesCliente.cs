/*
 * Builds the licence-and-device credentials sent with confirmation requests and defines the cache
 * context that stores agenda operations, sync cursors and items. The credentials combine the
 * stored licence's document and key with the device id from the device service. In the cache,
 * operations and cursors allow one row per scope, while items are keyed by scope plus id.
 */
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using GalsaRen.Contratos;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;

namespace GalsaRen.Web.Services.Confirmacoes;

public sealed class IdentidadeConfirmacoesCliente(AppDbContext db, DispositivoService dispositivo) : IIdentidadeConfirmacoesCliente
{
    public async Task<AutenticarConfirmacoes> ObterAsync(CancellationToken t)
    {
        // Ordering by Id picks the same licence each time when several rows exist; with none, it
        // throws before the device id is requested.
        var c = await db.LicencasLocais.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(t) ?? throw new InvalidOperationException("Ative a licenca antes de solicitar confirmacoes.");
        var doc = c.CpfCnpj; var chave = c.Chave; var id = await dispositivo.ObterOuCriarIdAsync();
        return new AutenticarConfirmacoes(doc, chave, id);
    }
}

public sealed record OpcoesClienteConfirmacoes(Uri Servidor, string Banco, string Fuso);

public sealed class CacheConfirmacoesCliente(DbContextOptions<CacheConfirmacoesCliente> o) : DbContext(o)
{
    public DbSet<OperacaoAgendaCliente> OperacoesAgenda => Set<OperacaoAgendaCliente>();
    public DbSet<CursorClienteConfirmacoes> Cursores => Set<CursorClienteConfirmacoes>();
    public DbSet<ItemClienteConfirmacoes> Itens => Set<ItemClienteConfirmacoes>();
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<OperacaoAgendaCliente>().HasKey(x => x.Escopo);
        b.Entity<CursorClienteConfirmacoes>().HasKey(x => x.Escopo);
        // The composite key lets the same item id appear under different scopes without conflict.
        b.Entity<ItemClienteConfirmacoes>().HasKey(x => new { x.Escopo, x.Id });
    }
}
public sealed class CursorClienteConfirmacoes
{
    public string Escopo { get; set; } = ""; public long Cursor { get; set; }
}
public sealed class ItemClienteConfirmacoes
{
    public string Escopo { get; set; } = ""; public Guid Id { get; set; }
    public string ConteudoProtegido { get; set; } = "";
}
