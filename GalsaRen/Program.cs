/*
 * Boots the locally run web host: it picks a content root, registers services, cookie sign-in, a
 * global sign-in requirement and two named request limits, then builds the app. Before serving, it
 * prepares both SQLite databases in scopes taken from the built app: it creates missing tables,
 * adds columns that older database files lack, and runs a group of structure steps inside one
 * transaction. Only after that does it assemble the middleware pipeline and map the default
 * controller route, so no request reaches a half-upgraded database.
 */
using System.Threading.RateLimiting;
using GalsaRen.Web.Services.Comercial;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using GalsaRen.Web.Data;
using QuestPDF.Infrastructure;
using GalsaRen.Web.Middleware;
using GalsaRen.Web.Services;

public class Program
{
    /// <summary>
    /// Main is async because the structure steps below are awaited before the host starts.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // The QuestPDF licence is set first, before any document can be generated.
        QuestPDF.Settings.License = LicenseType.Community;
        // The clinical PDF asks for Arial: installed fonts are used where present, and a machine
        // without that family renders it with the library's bundled font instead of failing.
        QuestPDF.Settings.UseSystemFonts = true;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        var outputDirectory = AppContext.BaseDirectory;
        var currentDirectory = Directory.GetCurrentDirectory();
        var payloadDirectory = Path.Combine(currentDirectory, "EuPsibuild.Web");
        // When the current folder has no appsettings.json but an EuPsibuild.Web subfolder does,
        // that subfolder becomes the working folder. Example: launched from a parent folder
        // holding EuPsibuild.Web/appsettings.json, the content root becomes that subfolder.
        if (!File.Exists(Path.Combine(currentDirectory, "appsettings.json")) &&
            File.Exists(Path.Combine(payloadDirectory, "appsettings.json")))
            currentDirectory = payloadDirectory;
        // If neither folder has appsettings.json, the executable's output directory is the content
        // root.
        string contentRoot = File.Exists(Path.Combine(currentDirectory, "appsettings.json"))
            ? currentDirectory
            : outputDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = contentRoot
        });

        RegistroClienteHomologacaoF104.RegistrarClienteHomologacaoF104(
            builder.Services,
            builder.Configuration,
            builder.Environment);

        builder.Services.AddControllersWithViews();
        builder.Services.AddSingleton<CoordenadorRestauracao>();
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<BackupPortatilService>();
        // The exit and periodic backups run through the same BackupPortatilService instance.
        builder.Services.AddSingleton<IExecutorBackupEncerramento>(sp => sp.GetRequiredService<BackupPortatilService>());
        builder.Services.AdicionarBackupEncerramento();
        builder.Services.AddSingleton<ControleJanelaUnica>();
        builder.Services.AddSingleton<ICatalogoCid11, CatalogoCid11>();
        builder.Services.AddScoped<ClassificacaoDiagnosticaService>();
        builder.Services.AddSingleton<IFonteFiscalizacaoLicenca, FonteFiscalizacaoLicenca>();
        builder.Services.AddSingleton<FiscalizacaoLicenca>();
        builder.Services.AddHostedService<FiscalizacaoLicencaWorker>();
        builder.Services.AddHttpClient();
        builder.Services.AddMemoryCache();

        InicializacaoEstavel.Configurar(builder);
        // The returned flag records whether the confirmations store was registered, and it decides
        // below whether that database is created.
        bool confirmacoes = ConfiguracaoConfirmacoes.Registrar(
            builder.Services, builder.Configuration, builder.Environment);
        ConfiguracaoConfirmacoesHttp.Registrar(
            builder.Services, builder.Configuration, builder.Environment);
        builder.Services.AddSingleton<ICatalogoDocumentosLegais, CatalogoLegalVigente>();
        builder.Services.AddScoped<ControleDocumentosLegais>();
        builder.Services.AddScoped<LicencaService>();

        builder.Services.AddScoped<DispositivoService>();
        builder.Services.AddScoped<AniversariosService>();
        builder.Services.AddScoped<CadastroVerificacaoService>();
        builder.Services.AddDbContext<AppDbContext>(options =>
            options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
        IntegracaoF14.CarregarPepperProtegido(builder.Configuration, builder.Environment);
        IntegracaoF14.AdicionarF14(builder.Services, builder.Configuration, builder.Environment, true);

        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                // Every incoming sign-in cookie is passed to IntegracaoF14.ValidarCookie, which
                // can reject the principal on any request.
                options.Events.OnValidatePrincipal = IntegracaoF14.ValidarCookie;
                options.LoginPath = "/Acesso/Entrar";
                options.AccessDeniedPath = "/Acesso/Entrar";
                // With sliding expiration the cookie is reissued once more than half of the 8
                // hours has passed. Example: a request 5 hours in extends the session to 8 hours
                // from that moment.
                options.ExpireTimeSpan = TimeSpan.FromHours(8);
                options.SlidingExpiration = true;
                options.Cookie.Name = "GalsaRen.Acesso";
                if (builder.Configuration.GetValue<bool>("GalsaRen:InicializacaoEstavel"))
                {
                    // The slice throws unless GalsaRen:InstalacaoId exists and has at least 16
                    // characters. It runs when cookie options are first resolved, so each
                    // installation gets its own cookie name.
                    options.Cookie.Name = "GalsaRen.Estavel." +
                        builder.Configuration["GalsaRen:InstalacaoId"]![..16];
                }
                options.Cookie.HttpOnly = true;
                // The Secure flag is relaxed to match the request only in development or desktop
                // mode, so the cookie still works over plain HTTP there.
                options.Cookie.SecurePolicy =
                    builder.Environment.IsDevelopment() ||
                    builder.Configuration.GetValue<bool>("GalsaRen:ModoDesktop")
                        ? CookieSecurePolicy.SameAsRequest
                        : CookieSecurePolicy.Always;
                options.Cookie.SameSite = SameSiteMode.Lax;
            });

        builder.Services.AddAuthorization(options =>
        {
            // Every endpoint without its own policy requires a signed-in user, so pages reachable
            // before sign-in need an explicit anonymous allowance.
            options.FallbackPolicy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });

        builder.Services.AddRateLimiter(options =>
        {
            // Named limiters apply only to endpoints that opt in by name, and each is one counter
            // shared by all callers. With QueueLimit 0, the sixth sign-in request within a minute
            // is refused at once.
            options.AddFixedWindowLimiter("login", limit =>
            {
                limit.PermitLimit = 5;
                limit.Window = TimeSpan.FromMinutes(1);
                limit.QueueLimit = 0;
            });
            // Sign-ups are limited more tightly: the fourth request within a minute is refused.
            options.AddFixedWindowLimiter("cadastro", limit =>
            {
                limit.PermitLimit = 3;
                limit.Window = TimeSpan.FromMinutes(1);
                limit.QueueLimit = 0;
            });
            // Without this setting, refused requests would get 503 instead of 429.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        });

        var app = builder.Build();

        // ConfirmacoesDbContext is only resolvable when the flag is set, so this block is skipped
        // otherwise.
        if (confirmacoes)
        {
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ConfirmacoesDbContext>();
            // The folder holding the SQLite file is created first, because SQLite does not create
            // missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)!);
            db.Database.EnsureCreated();
        }
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // EnsureCreated does nothing to a database that already exists, which is why the
            // statements below create or patch tables on older files themselves.
            db.Database.EnsureCreated();
            HistoricoAgendaService.GarantirEstrutura(db);
            // CREATE IF NOT EXISTS makes this safe on every start, and the unique index refuses a
            // second psychologist with the same Documento.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""Psicologos"" (
  ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Psicologos"" PRIMARY KEY AUTOINCREMENT,
  ""Documento"" TEXT NOT NULL,
  ""Nome"" TEXT NOT NULL,
  ""Crp"" TEXT NOT NULL DEFAULT '',
  ""Telefone1"" TEXT NOT NULL,
  ""Telefone1Verificado"" INTEGER NOT NULL,
  ""Telefone2"" TEXT NULL,
  ""Email"" TEXT NOT NULL,
  ""SenhaHash"" TEXT NOT NULL,
  ""LembreteSenha"" TEXT NULL,
  ""CriadoEm"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Psicologos_Documento"" ON ""Psicologos"" (""Documento"");");
            // SqlQueryRaw<int> reads a column named Value, hence the alias. A count of 0 means an
            // older file, and SQLite accepts a NOT NULL added column only when it has a default.
            if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('Psicologos') WHERE name='Crp'").Single() == 0)
                db.Database.ExecuteSqlRaw("ALTER TABLE \"Psicologos\" ADD COLUMN \"Crp\" TEXT NOT NULL DEFAULT '';");
            if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('LicencasLocais') WHERE name='NomeTitular'").Single() == 0)
                db.Database.ExecuteSqlRaw("ALTER TABLE \"LicencasLocais\" ADD COLUMN \"NomeTitular\" TEXT NOT NULL DEFAULT '';");
            // These three columns are nullable, so existing rows need no default.
            if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('UsuariosAcesso') WHERE name='TermosAceitosEm'").Single() == 0)
                db.Database.ExecuteSqlRaw("ALTER TABLE \"UsuariosAcesso\" ADD COLUMN \"TermosAceitosEm\" TEXT NULL;");
            if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('UsuariosAcesso') WHERE name='TermosVersaoAceita'").Single() == 0)
                db.Database.ExecuteSqlRaw("ALTER TABLE \"UsuariosAcesso\" ADD COLUMN \"TermosVersaoAceita\" TEXT NULL;");
            if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('UsuariosAcesso') WHERE name='TermosAceitosIp'").Single() == 0)
                db.Database.ExecuteSqlRaw("ALTER TABLE \"UsuariosAcesso\" ADD COLUMN \"TermosAceitosIp\" TEXT NULL;");
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""EstadoBackupDados"" (
  ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_EstadoBackupDados"" PRIMARY KEY,
  ""AlteradoEmUtc"" TEXT NOT NULL,
  ""Revisao"" INTEGER NOT NULL
);");
            // INSERT OR IGNORE keeps exactly one row with Id 1: on later starts the existing row
            // and its Revisao stay untouched.
            db.Database.ExecuteSqlInterpolated($@"INSERT OR IGNORE INTO ""EstadoBackupDados"" (""Id"",""AlteradoEmUtc"",""Revisao"")
VALUES (1,{DateTime.UtcNow},0);");
            // The index on Documento is not unique, so one document can have several pending
            // sign-ups.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""CadastrosPendentes"" (
  ""Id"" TEXT NOT NULL CONSTRAINT ""PK_CadastrosPendentes"" PRIMARY KEY,
  ""Documento"" TEXT NOT NULL, ""NomeTitular"" TEXT NOT NULL,
  ""Telefone"" TEXT NOT NULL, ""Email"" TEXT NOT NULL,
  ""SenhaHash"" TEXT NOT NULL, ""CodigoEmailHash"" TEXT NOT NULL,
  ""CodigoTelefoneHash"" TEXT NOT NULL, ""CodigoSalt"" TEXT NOT NULL,
  ""CriadoEmUtc"" TEXT NOT NULL, ""ExpiraEmUtc"" TEXT NOT NULL,
  ""Tentativas"" INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ""IX_CadastrosPendentes_Documento"" ON ""CadastrosPendentes"" (""Documento"");");
        }
        using (var scopeNumeracao = app.Services.CreateScope())
        {
            var dbNumeracao = scopeNumeracao.ServiceProvider.GetRequiredService<AppDbContext>();
            // The transaction opened here covers all of the structure steps, so they are committed
            // together.
            var txNumeracao =
                await NumeracaoIndividualSessoesService.IniciarAsync(dbNumeracao);
            try
            {
                await IdempotenciaProntuarioService.GarantirEstruturaAsync(dbNumeracao);
                await ImportacaoProntuarioService.GarantirEstruturaAsync(dbNumeracao);
                await ControleDocumentosLegais.GarantirEstruturaAsync(dbNumeracao);
                await EstruturaClassificacaoDiagnostica.GarantirAsync(dbNumeracao);
                // A false result means duplicate numbering was found. The structure changes are
                // still committed, and only a warning is logged.
                var compativel = await NumeracaoIndividualSessoesService.GarantirProtecaoAsync(dbNumeracao);
                await txNumeracao.CommitAsync();
                if (!compativel)
                    app.Logger.LogWarning("Histórico com numeração individual duplicada: índice único não aplicado; novas sessões dos pacientes afetados exigem revisão.");
            }
            finally
            {
                // If any step throws before the commit, disposing the uncommitted transaction
                // rolls back every step.
                if (txNumeracao != null)
                    await txNumeracao.DisposeAsync();
            }
        }
        // This local control is the first middleware, ahead of header forwarding and error
        // handling.
        InicializacaoEstavel.UsarControleLocal(app);
        // Client address and scheme are taken from X-Forwarded headers, so HTTPS redirection and
        // the Secure cookie see the original scheme.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });
        // Outside development, unhandled errors are sent to /Home/Error and responses carry an
        // HSTS header.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseHsts();
        }

        app.UseHttpsRedirection();
        app.UseStaticFiles();
        app.UseRouting();
        // The limiter comes after routing so that it can see which named policy an endpoint uses.
        app.UseRateLimiter();
        app.UseAuthentication();
        // The four middlewares between authentication and authorization see the signed-in user,
        // but they run before the sign-in requirement can refuse the request.
        app.UseMiddleware<JanelaUnicaMiddleware>();
        app.UseMiddleware<FiscalizacaoLicencaMiddleware>();
        app.UseMiddleware<ManutencaoRestauracaoMiddleware>();
        app.UseMiddleware<LicencaMiddleware>();
        app.UseAuthorization();
        // Placed after authorization, this middleware only sees requests that passed the sign-in
        // policy.
        app.UseMiddleware<TermosUsoMiddleware>();

        app.MapControllerRoute(
            name: "default",
            pattern: "{controller=Home}/{action=Index}/{id?}");

        // Run blocks until the host shuts down.
        app.Run();
    }
}
