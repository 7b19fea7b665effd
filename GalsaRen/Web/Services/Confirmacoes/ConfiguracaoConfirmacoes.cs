/*
 * Registers the simulated confirmation services only after a chain of guards passes, so any
 * misconfiguration stops startup with an exception. Registrar reads both database paths and passes
 * them to ValidarCaminhos for location and link checks. It then probes an existing module database
 * for the current schema and validates the fictitious identity. Only after that does it wire up
 * the clock, scope, report worker, DbContext, protection keys and scoped services.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services.Confirmacoes;

public static class ConfiguracaoConfirmacoes
{
    /// <summary>
    /// Returns false, registering nothing, when the simulation flag is off or absent, and true once
    /// everything is added.
    /// </summary>
    public static bool Registrar(IServiceCollection services, IConfiguration config, IHostEnvironment ambiente)
    {
        if (!config.GetValue<bool>("Confirmacoes:SimulacaoHabilitada")) return false;
        if (!ambiente.IsDevelopment()) throw new InvalidOperationException("Confirmacoes simuladas somente em Development, com bancos ficticios.");
        // A missing connection string gives an empty data source, which ValidarCaminhos rejects as
        // not fully qualified.
        var modulo = config["Confirmacoes:BancoSimulado"]??""; var clinico = new SqliteConnectionStringBuilder(config.GetConnectionString("DefaultConnection")??"").DataSource;
        var licenca = config["Confirmacoes:LicencaSimulada"]??""; var instalacao = config["Confirmacoes:InstalacaoSimulada"]??"";
        ValidarCaminhos(modulo, clinico);
        // Opened read-only with pooling off, so the probe neither creates the file nor keeps a
        // handle on it. A missing file skips the schema check.
        if (File.Exists(modulo)) { var probe=new SqliteConnectionStringBuilder{DataSource=modulo,Mode=SqliteOpenMode.ReadOnly,Pooling=false}; using var pc=new SqliteConnection(probe.ToString()); pc.Open(); using var pcmd=pc.CreateCommand(); pcmd.CommandText="SELECT COUNT(*) FROM pragma_table_info('Solicitacoes') WHERE name='Unidade'";
        // Exactly one Unidade column in Solicitacoes counts as current. An older file is rejected,
        // not migrated.
        if (Convert.ToInt32(pcmd.ExecuteScalar())!=1) throw new InvalidOperationException("Banco ficticio de confirmacoes anterior a etapa 2. Preserve-o e configure uma nova pasta Confirmacoes-Simulacao-GUID; nenhuma migracao automatica sera executada."); }
        if (!licenca.StartsWith("FICTICIA-", StringComparison.Ordinal) || !Guid.TryParse(instalacao, out _)) throw new InvalidOperationException("Configure identidade ficticia e instalacao exclusiva de simulacao.");
        services.AddSingleton(TimeProvider.System);
        var timezone=config["Confirmacoes:FusoHorario"]??"America/Sao_Paulo";
        // Called only so that an unknown zone id throws at startup. The result is discarded.
        TimeZoneInfo.FindSystemTimeZoneById(timezone); // ambiente deve expor a timezone configurada
        services.AddSingleton(new EscopoConfirmacoes(licenca,instalacao,timezone,config["Confirmacoes:TelefoneProfissionalSimulado"]??""));
        services.AddHostedService<RelatoriosConfirmacoesWorker>();
        services.AddDbContext<ConfirmacoesDbContext>(o=>o.UseSqlite(new SqliteConnectionStringBuilder{DataSource=modulo}.ToString()),ServiceLifetime.Scoped);
        // Keys live in a ProtecaoSimulada subfolder beside the module database. On Windows they
        // are also encrypted with DPAPI.
        var pd=services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Path.GetDirectoryName(modulo)!,"ProtecaoSimulada")));
        if(OperatingSystem.IsWindows())pd.ProtectKeysWithDpapi();
        // The interface resolves to the same scoped instance as the concrete class.
        services.AddScoped<CentralConfirmacoesSimulada>();services.AddScoped<GalsaRen.Contratos.IConfirmacoesCentral>(s=>s.GetRequiredService<CentralConfirmacoesSimulada>());
        services.AddScoped<ConfirmacoesAgendaService>();return true;
    }
    public static void ValidarCaminhos(string modulo,string clinico)
    {
        if(!Path.IsPathFullyQualified(modulo)||!Path.IsPathFullyQualified(clinico))throw new InvalidOperationException("Simulacao exige caminhos absolutos ficticios.");
        var moduloCompleto=Path.GetFullPath(modulo);
        var clinicoCompleto=Path.GetFullPath(clinico);
        var pasta=Path.GetDirectoryName(moduloCompleto)!;var prefixo="C:\\GalsaRen-Build\\Publicacoes\\Confirmacoes-Simulacao-";
        // The folder must be the fixed prefix followed by text that parses as a GUID. It must also
        // hold the clinical database, and the two files must differ.
        if(!pasta.StartsWith(prefixo,StringComparison.OrdinalIgnoreCase)||!Guid.TryParse(pasta[prefixo.Length..],out _)||!string.Equals(pasta,Path.GetDirectoryName(clinicoCompleto),StringComparison.OrdinalIgnoreCase)||moduloCompleto.Equals(clinicoCompleto,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Bancos separados exclusivamente em Publicacoes/Confirmacoes-Simulacao-GUID.");
        foreach(var f in new[]{moduloCompleto,clinicoCompleto})if(File.Exists(f)&&(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Links proibidos na simulacao.");
        // Walks from the folder up to the root, so a link at any ancestor is refused. Directories
        // that don't exist are skipped.
        for(var d=new DirectoryInfo(pasta);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Junction proibida na simulacao.");
    }
}
