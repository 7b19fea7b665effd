/*
 * Entity Framework Core context for the clinical data, whose SaveChanges overrides run two steps
 * before writing. First they reject any change to or deletion of legal-acceptance rows and
 * validate the date of each new or re-dated record entry. Then, if anything other than the
 * backup-state row changed, they advance that single row's revision and timestamp. Validation runs
 * first, so a rejected save throws before the backup row is touched. The model adds patient lookup
 * indexes, unique history revisions and restricted deletes for diagnostic classifications.
 */
using Microsoft.EntityFrameworkCore;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;

namespace GalsaRen.Web.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Paciente> Pacientes => Set<Paciente>();
    public DbSet<EvolucaoProntuario> EvolucoesProntuario => Set<EvolucaoProntuario>();
    public DbSet<SupervisaoProntuario> SupervisoesProntuario => Set<SupervisaoProntuario>();
    public DbSet<UsuarioAcesso> UsuariosAcesso => Set<UsuarioAcesso>();
    public DbSet<Agendamento> Agendamentos => Set<Agendamento>();
    public DbSet<RecebimentoSessao> RecebimentosSessoes => Set<RecebimentoSessao>();
    public DbSet<DispositivoLocal> DispositivosLocais => Set<DispositivoLocal>();
    public DbSet<LicencaLocal> LicencasLocais => Set<LicencaLocal>();
    public DbSet<CadastroPendente> CadastrosPendentes => Set<CadastroPendente>();
    public DbSet<Psicologo> Psicologos => Set<Psicologo>();
    public DbSet<OperacaoProntuario> OperacoesProntuario => Set<OperacaoProntuario>();
    public DbSet<ImportacaoProntuario> ImportacoesProntuario => Set<ImportacaoProntuario>();
    public DbSet<AceiteDocumentoLegal> AceitesDocumentosLegais => Set<AceiteDocumentoLegal>();
    public DbSet<EstadoBackupDados> EstadosBackupDados => Set<EstadoBackupDados>();
    public DbSet<RegistroClassificacaoDiagnostica> RegistrosClassificacaoDiagnostica => Set<RegistroClassificacaoDiagnostica>();
    public DbSet<HistoricoClassificacaoDiagnostica> HistoricosClassificacaoDiagnostica => Set<HistoricoClassificacaoDiagnostica>();

    /// <summary>
    /// Ignoring EstadoBackupDados entries means a save with no real changes, or one touching only
    /// the backup row, leaves the revision as it is.
    /// </summary>
    private void RegistrarAlteracaoEfetiva()
    {
        if (!ChangeTracker.Entries().Any(e =>
                e.Entity is not EstadoBackupDados &&
                e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
            return;

        // Local is checked first so a row added earlier in this context and not yet saved is
        // reused. A new row with Id 1 is created only when neither Local nor Find has one.
        var estado = EstadosBackupDados.Local.FirstOrDefault(x => x.Id == 1)
                     ?? EstadosBackupDados.Find(1);
        if (estado is null)
        {
            estado = new EstadoBackupDados { Id = 1 };
            EstadosBackupDados.Add(estado);
        }

        var agora = DateTime.UtcNow;
        // The timestamp always moves forward. If the clock has not passed the stored value, for
        // example stored 10:00:00.0000001 with now 10:00:00, it becomes the stored value plus one
        // tick.
        estado.AlteradoEmUtc = agora > estado.AlteradoEmUtc
            ? agora
            : estado.AlteradoEmUtc.AddTicks(1);
        // With checked, a revision at int.MaxValue throws OverflowException instead of wrapping,
        // so the save fails.
        estado.Revisao = checked(estado.Revisao + 1);
    }

    private void ValidarDatasClinicas()
    {
        // Added acceptance rows pass, but any Modified or Deleted one aborts the whole save, which
        // keeps acceptances append-only.
        if (ChangeTracker.Entries<AceiteDocumentoLegal>()
            .Any(e => e.State is EntityState.Modified or EntityState.Deleted))
        {
            throw new InvalidOperationException("O historico de aceite nao pode ser alterado ou excluido.");
        }

        // Because && binds tighter than ||, Added entries are always validated, while Modified
        // ones are validated only when DataHora itself changed.
        foreach (var entrada in ChangeTracker.Entries<EvolucaoProntuario>()
                     .Where(e => e.State == EntityState.Added ||
                                 e.State == EntityState.Modified &&
                                 e.Property(x => x.DataHora).IsModified))
        {
            DatasClinicas.ValidarGravacao(entrada.Entity.DataHora);
        }
    }

    /// <summary>
    /// The parameterless SaveChanges calls this overload, so both save paths run the checks.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        ValidarDatasClinicas();
        RegistrarAlteracaoEfetiva();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// Mirrors the synchronous override, and the checks run before the first await.
    /// </summary>
    public override Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        ValidarDatasClinicas();
        RegistrarAlteracaoEfetiva();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<EstadoBackupDados>().ToTable("EstadoBackupDados");
        modelBuilder.Entity<Psicologo>()
            .HasIndex(x => x.Documento)
            .IsUnique();

        modelBuilder.Entity<RegistroClassificacaoDiagnostica>(e =>
        {
            e.ToTable("RegistrosClassificacaoDiagnostica");
            e.HasIndex(x => new { x.PacienteId, x.Excluido });
            e.HasIndex(x => new { x.PacienteId, x.Codigo });
            // Restrict blocks deleting a patient while classification records still reference it.
            e.HasOne(x => x.Paciente)
                .WithMany()
                .HasForeignKey(x => x.PacienteId)
                .OnDelete(DeleteBehavior.Restrict);
            // VersaoConcorrencia is compared on update and delete, and a mismatch raises
            // DbUpdateConcurrencyException.
            e.Property(x => x.VersaoConcorrencia).IsConcurrencyToken();
        });

        modelBuilder.Entity<HistoricoClassificacaoDiagnostica>(e =>
        {
            e.ToTable("HistoricoClassificacaoDiagnostica");
            // Each record can hold only one history row per revision number, so inserting a
            // duplicate pair fails.
            e.HasIndex(x => new { x.RegistroId, x.Revisao })
                .IsUnique();
            // Restrict also blocks deleting a classification record that still has history rows.
            e.HasOne(x => x.Registro)
                .WithMany(x => x.Historico)
                .HasForeignKey(x => x.RegistroId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
