/*
 * Validates the central confirmation settings and, only if every check passes, registers the HTTP
 * client, the separate SQLite cache, the identity, the Agenda service and the reconciliation
 * worker. Any bad setting throws InvalidOperationException at startup. A false result means the
 * feature is off and nothing was registered.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services.Confirmacoes;

public static class ConfiguracaoConfirmacoesHttp
{
    public static bool Registrar(IServiceCollection services, IConfiguration c, IHostEnvironment env)
    {
        // When central confirmations are disabled, the method returns before any validation, so a
        // missing URL or cache path is an error only while the feature is on.
        if (!c.GetValue<bool>("Confirmacoes:CentralHabilitada")) return false;

        if (c.GetValue<bool>("Confirmacoes:SimulacaoHabilitada"))
            throw new InvalidOperationException("Escolha transporte central OU simulacao.");

        // The trailing slash is forced so that relative request paths resolve under the base
        // address. An empty or relative setting makes the Uri constructor throw.
        var uri = new Uri((c["Licencas:ServidorUrl"] ?? "").TrimEnd('/') + "/", UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            if (!env.IsDevelopment() || uri.Scheme != Uri.UriSchemeHttp ||
                !System.Net.IPAddress.TryParse(uri.Host, out var ip) ||
                !System.Net.IPAddress.IsLoopback(ip))
                throw new InvalidOperationException("Confirmacoes centrais exigem HTTPS.");
        }

        // The base must be a bare origin plus "/". Credentials, a path such as /api/, a query or a
        // fragment each reject it.
        if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidOperationException("URL central invalida.");

        // Banco operacional SEPARADO do clínico (nunca galsaren.db).
        var banco = c["Confirmacoes:BancoCliente"] ?? "";
        // A relative path is refused, and so is any file named galsaren.db in any folder.
        if (!Path.IsPathFullyQualified(banco) ||
            Path.GetFileName(banco).Equals("galsaren.db", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Configure cache de confirmacoes separado.");

        // Mesmo arquivo com nome diferente não basta.
        var principal = new SqliteConnectionStringBuilder(c.GetConnectionString("DefaultConnection") ?? "").DataSource;
        // The full paths are compared without regard to case, so a relative clinical path that
        // resolves to the same file is caught.
        if (!string.IsNullOrWhiteSpace(principal) &&
            Path.GetFullPath(banco).Equals(Path.GetFullPath(principal), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cache separado do banco clinico.");

        // An existing file must already hold both the Cursores and Itens tables. A path with no
        // file yet passes unchecked.
        if (File.Exists(banco))
        {
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = banco,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var conexao = new SqliteConnection(csb.ToString());
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = """SELECT COUNT(*) FROM sqlite_master WHERE name IN ('Cursores','Itens') AND type='table'""";
            if (Convert.ToInt32(comando.ExecuteScalar()) != 2)
                throw new InvalidOperationException("Arquivo nao pertence ao cache de confirmacoes.");
        }

        services.AddSingleton(new OpcoesClienteConfirmacoes(uri, banco, Fuso: ""));
        services.AddSingleton(TimeProvider.System);
        services.AddDbContext<CacheConfirmacoesCliente>(o => o.UseSqlite(
                new SqliteConnectionStringBuilder { DataSource = banco }.ToString()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddHttpClient("ConfirmacoesCentral")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false, // redirect exigiria revalidar TLS/origem/token em cada salto
                UseCookies = false,
            });
        services.AddScoped<IIdentidadeConfirmacoesCliente, IdentidadeConfirmacoesCliente>();
        services.AddScoped<CentralConfirmacoesHttp>();
        // Both registrations return the same instance within a scope.
        services.AddScoped<GalsaRen.Contratos.IConfirmacoesCentral>(s => s.GetRequiredService<CentralConfirmacoesHttp>());
        services.AddScoped<ConfirmacoesAgendaService>();
        services.AddHostedService<ReconciliacaoAgendaWorker>();
        return true;
    }
}
