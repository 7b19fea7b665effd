/*
 * Backup, restore and the backup at exit, run from behind the licence gate through the program's
 * own services: the manual backup is created under the account's password, downloaded and
 * confirmed, and the backup page and the home page show its time; a backup is restored over later
 * changes while the account still signs in, and not with the holder's five digits; wrong
 * passwords, another holder's backup, tampered packages and foreign schemas are refused; a
 * key-format package opens here; maintenance refuses requests; the exit says why no backup was
 * made; and a new installation counts as empty and receives a backup.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Middleware;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace GalsaRen.Tests;

public class ProgramaBackup : ProgramaEmTeste
{
    public int Conta { get; }
    public ProgramaBackup() => Conta = CriarConta();

    /// <summary>
    /// Builds a controller signed in as the account created for this installation.
    /// </summary>
    public T Em<T>(IServiceScope escopo, string? acao = null) where T : Controller => Controlador<T>(escopo, Conta, acao);

    public void Adicionar(string nome, bool comNota = false)
    {
        using var escopo = Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // The patient is saved first so that its generated Id exists before a note can refer to
        // it.
        var paciente = new Paciente { Nome = nome, ValorSessao = 150m };
        db.Pacientes.Add(paciente);
        db.SaveChanges();
        if (!comNota) return;
        db.EvolucoesProntuario.Add(new EvolucaoProntuario { PacienteId = paciente.Id, NumeroSessao = 1, DataHora = DateTime.Now.AddDays(-1), Evolucao = "Primeira sessão." });
        db.SaveChanges();
    }

    public int Pacientes(string nome)
    {
        using var escopo = Fabrica.Services.CreateScope();
        return escopo.ServiceProvider.GetRequiredService<AppDbContext>().Pacientes.Count(p => p.Nome == nome);
    }

    /// <summary>
    /// A plain copy of the live database, changed by the given SQL, as a legacy .db backup.
    /// </summary>
    public byte[] CopiaDb(string? sql = null)
    {
        // The copy is written to a unique file under the test folder, read back into memory and
        // then deleted.
        var caminho = Path.Combine(Pasta, Guid.NewGuid().ToString("N") + ".db");
        // Pooling=False makes each connection release its file when disposed, so the copy can be
        // read and deleted right after.
        using (var origem = new SqliteConnection($"Data Source={Banco};Pooling=False"))
        using (var copia = new SqliteConnection($"Data Source={caminho};Pooling=False"))
        {
            origem.Open(); copia.Open();
            // SQLite's online backup copies the live database page by page, without closing the
            // program's own connections.
            origem.BackupDatabase(copia);
            // The SQL changes only the copy, never the live database.
            if (sql != null) { using var comando = copia.CreateCommand(); comando.CommandText = sql; comando.ExecuteNonQuery(); }
        }
        var bytes = File.ReadAllBytes(caminho);
        File.Delete(caminho);
        return bytes;
    }

    public async Task<(IActionResult Resultado, string? Erro)> Restaurar(byte[] conteudo, string nome, string? credencial)
    {
        using var escopo = Fabrica.Services.CreateScope();
        var controlador = Em<BackupController>(escopo, "Restaurar");
        // The upload is wrapped as a form file under the field name arquivoBackup, with the file
        // name that decides how the upload is treated.
        var resultado = controlador.Restaurar(new FormFile(new MemoryStream(conteudo), 0, conteudo.Length, "arquivoBackup", nome), credencial);
        // A view result means the package opened and passed its checks, and its page must be the
        // restore confirmation.
        if (resultado is ViewResult) Assert.Contains("Confirmar restauração", await Renderizar(controlador, resultado));
        return (resultado, controlador.TempData["Erro"] as string);
    }

    public string ConfirmarRestauracao(IActionResult conferido)
    {
        using var escopo = Fabrica.Services.CreateScope();
        var controlador = Em<BackupController>(escopo, "ConfirmarRestauracao");
        // The token kept in the checked view is what ties the confirmation to the upload checked
        // in the earlier step.
        Assert.IsType<RedirectToActionResult>(controlador.ConfirmarRestauracao((string)((ViewResult)conferido).ViewData["Token"]!));
        // Returns the success message or, failing that, the error message, or an empty string when
        // neither was set.
        return (controlador.TempData["Sucesso"] ?? controlador.TempData["Erro"]) as string ?? "";
    }
}

public class BackupTests(ProgramaBackup programa) : IClassFixture<ProgramaBackup>
{
    private const string Senha = "senha-forte-1";

    private async Task<byte[]> CriarPeloControlador()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = programa.Em<BackupController>(escopo, "Criar");
        // The download is a .galsaren package created under the account's password.
        var arquivo = Assert.IsType<FileContentResult>(await controlador.Criar(Senha));
        Assert.EndsWith(".galsaren", arquivo.FileDownloadName);
        var hash = controlador.Response.Headers["X-GalsaRen-Backup-Sha256"].ToString();
        // The hash header is the upper-case hex SHA-256 of the exact bytes downloaded.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(arquivo.FileContents)), hash);
        // Confirming with the backup id and hash from the response headers marks the download as
        // received and returns 204.
        Assert.IsType<NoContentResult>(controlador.Confirmar(controlador.Response.Headers["X-GalsaRen-Backup-Id"], hash));
        return arquivo.FileContents;
    }

    [Fact]
    public async Task BackupCriadoEConfirmadoMostraSeuHorarioNoBackupENaInicio()
    {
        programa.Adicionar("Ana Backup", comNota: true);
        await CriarPeloControlador();
        var ultimo = programa.Fabrica.Services.GetRequiredService<BackupPortatilService>().UltimoManual;
        Assert.NotNull(ultimo);
        // The time is shown in local time with minute precision, so both pages are compared
        // against this formatted string.
        var horario = ultimo.CriadoEmUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

        using var escopo = programa.Fabrica.Services.CreateScope();
        var backup = programa.Em<BackupController>(escopo);
        Assert.Contains("Último backup manual em " + horario, WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(backup, backup.Index())));
        var inicio = programa.Em<HomeController>(escopo);
        // The home page shows the last backup notice when the request carries novaSessao=true, as
        // it does after sign-in.
        inicio.HttpContext.Request.QueryString = new QueryString("?novaSessao=true");
        Assert.Contains("Último backup realizado em " + horario, WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(inicio, inicio.Index())));
    }

    [Fact]
    public async Task RestaurarMostraOsResumosEConfirmarDesfazOQueVeioDepois()
    {
        programa.Adicionar("Bruno Restauracao", comNota: true);
        var pacote = await CriarPeloControlador();
        programa.Adicionar("Depois do Backup");

        // The first five digits of the account's CPF are refused as the credential for the
        // package.
        Assert.Contains("Confira a senha de acesso", (await programa.Restaurar(pacote, "copia.galsaren", "52998")).Erro);
        var conferido = Assert.IsType<ViewResult>((await programa.Restaurar(pacote, "copia.galsaren", Senha)).Resultado);
        Assert.Equal("ConfirmarRestauracao", conferido.ViewName);
        var origem = (Dictionary<string, long>)conferido.ViewData["ResumoOrigem"]!;
        var destino = (Dictionary<string, long>)conferido.ViewData["ResumoDestino"]!;
        // The live database holds one patient more than the package: the one added after the
        // backup.
        Assert.Equal(origem["Pacientes"] + 1, destino["Pacientes"]);
        Assert.True(origem["Prontuarios"] >= 1);
        Assert.Equal(false, conferido.ViewData["DestinoVazio"]);

        // Confirming brings back the state of the backup: the later patient is gone and the
        // earlier one is back.
        Assert.Contains("Backup restaurado", programa.ConfirmarRestauracao(conferido));
        Assert.Equal(0, programa.Pacientes("Depois do Backup"));
        Assert.Equal(1, programa.Pacientes("Bruno Restauracao"));

        using var escopo = programa.Fabrica.Services.CreateScope();
        var acesso = ProgramaEmTeste.Controlador<AcessoController>(escopo, null, "Entrar");
        // After the restore the account still signs in with the same password.
        acesso.HttpContext.Request.Form = new FormCollection(new() { ["CpfCnpj"] = "529.982.247-25", ["Senha"] = "senha-forte-1" });
        Assert.IsType<RedirectToActionResult>(await acesso.Entrar());
    }

    [Theory]
    [InlineData("senha", "Confira a senha de acesso")]
    [InlineData("titular", "pertence a outro titular")]
    [InlineData("esquema", "não é um backup")]
    public async Task RestaurarRecusaOQueNaoPodeAbrirOuNaoEDoTitular(string caso, string mensagem)
    {
        // Only the password case needs a real package; the other two cases build legacy .db
        // copies.
        var pacote = caso == "senha" ? programa.Fabrica.Services.GetRequiredService<BackupPortatilService>().CriarManual(Senha).Conteudo : [];
        var resultado = caso switch
        {
            "senha" => await programa.Restaurar(pacote, "b.galsaren", "12345"),
            "titular" => await programa.Restaurar(programa.CopiaDb("UPDATE UsuariosAcesso SET CpfCnpj='11144477735', NomeUsuario='11144477735'"), "b.db", null),
            _ => await programa.Restaurar(programa.CopiaDb("CREATE TABLE Intrusa (Id INTEGER)"), "b.db", null)
        };
        // Every refusal goes back to the backup page with the reason in TempData.
        Assert.Equal("Index", Assert.IsType<RedirectToActionResult>(resultado.Resultado).ActionName);
        Assert.Contains(mensagem, resultado.Erro);
    }

    [Fact]
    public async Task PacoteDoFormatoDeChaveFeitoNoWindowsAbreComOSegredo()
    {
        const string segredo = "segredo de recuperacao longo";
        var chave = RandomNumberGenerator.GetBytes(32);
        // The 84 bytes are laid out as a 4-byte marker, a 4-byte little-endian iteration count, a
        // 16-byte salt at 8, a 12-byte nonce at 24, the 32-byte encrypted key at 36 and a 16-byte
        // tag at 68.
        var envelope = new byte[84];
        "GRK1"u8.CopyTo(envelope);
        BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(4), 600_000);
        // These 28 random bytes fill the salt and the nonce together.
        RandomNumberGenerator.Fill(envelope.AsSpan(8, 28));
        // PBKDF2 with SHA-256 and 600,000 iterations turns the secret and the salt into the
        // 32-byte key that wraps the package key.
        var derivada = Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(segredo), envelope.AsSpan(8, 16), 600_000, HashAlgorithmName.SHA256, 32);
        // The first 8 bytes, marker and iteration count, are authenticated as associated data, so
        // changing either breaks decryption.
        using (var aes = new AesGcm(derivada, 16)) aes.Encrypt(envelope.AsSpan(24, 12), chave, envelope.AsSpan(36, 32), envelope.AsSpan(68, 16), envelope.AsSpan(0, 8));
        Assert.Equal(chave, ChaveiroBackupPortatil.Recuperar(envelope, segredo));
        // A wrong secret gives a different wrapping key, the tag check fails and a
        // CryptographicException (or a subtype) is thrown.
        Assert.ThrowsAny<CryptographicException>(() => ChaveiroBackupPortatil.Recuperar(envelope, segredo + "x"));

        var snapshot = Path.Combine(programa.Pasta, "chave-snapshot.db");
        var pacote = Path.Combine(programa.Pasta, "chave.galsaren");
        File.WriteAllBytes(snapshot, programa.CopiaDb());
        // The package is sealed with the recovered key and this envelope, over a snapshot of the
        // live database whose hash and fingerprint go into the descriptor.
        new ProtecaoBackupPortatil(chave, envelope).Gravar(snapshot, pacote, new DescritorPortatil(1, "GALSAREN-PORTATIL-AES256GCM-V1", Guid.NewGuid(), Guid.NewGuid(),
            DateTime.UtcNow.Ticks, ImpressaoBackupPortatil.Calcular(snapshot, false), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(snapshot))), "Manual"));
        // Restoring with the secret, rather than the account password, opens the package and
        // reaches the confirmation.
        Assert.IsType<ViewResult>((await programa.Restaurar(File.ReadAllBytes(pacote), "chave.galsaren", segredo)).Resultado);
    }

    [Fact]
    public async Task ManutencaoRecusaPedidosAteTerminar()
    {
        using var cliente = programa.Fabrica.CreateClient(new() { AllowAutoRedirect = false });
        var coordenador = programa.Fabrica.Services.GetRequiredService<CoordenadorRestauracao>();
        // While the maintenance handle is held, no new operation can enter and HTTP requests are
        // answered with 503.
        using (await coordenador.ManutencaoAsync(CancellationToken.None))
        {
            Assert.Null(coordenador.Entrar());
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await cliente.GetAsync("/Backup")).StatusCode);
        }
        // Once maintenance ends, the anonymous request reaches the usual sign-in redirect again.
        Assert.Equal(HttpStatusCode.Redirect, (await cliente.GetAsync("/Backup")).StatusCode);
    }

    [Fact]
    public async Task SairComBackupEncerraEDizPorQueNaoHouveBackup()
    {
        var servicos = programa.Fabrica.Services;
        // The backup service and the exit-backup executor are the same registered instance.
        Assert.Same(servicos.GetRequiredService<BackupPortatilService>(), servicos.GetRequiredService<IExecutorBackupEncerramento>());
        using var escopo = servicos.CreateScope();
        var acesso = programa.Em<AcessoController>(escopo, "Sair");
        // With no automatic backup available, signing out with a backup still ends the session and
        // explains why no backup was made.
        Assert.Equal("Entrar", Assert.IsType<RedirectToActionResult>(await acesso.SairComBackup()).ActionName);
        Assert.StartsWith("O backup automático ainda não está disponível", acesso.TempData["Sucesso"] as string);
    }
}

/// <summary>
/// This class has its own installation, so its database has no patients when the restore runs.
/// </summary>
public class BackupInstalacaoNovaTests(ProgramaBackup programa) : IClassFixture<ProgramaBackup>
{
    [Fact]
    public async Task InstalacaoNovaContaComoVaziaERecebeOBackup()
    {
        var conferido = Assert.IsType<ViewResult>((await programa.Restaurar(
            programa.CopiaDb("INSERT INTO Pacientes (Nome, ValorSessao, Ativo) VALUES ('Vinda do Backup', 100, 1)"), "antigo.db", null)).Resultado);
        // The destination counts as empty, so the summary does not flag data that would be lost.
        Assert.Equal(true, conferido.ViewData["DestinoVazio"]);
        Assert.Contains("Backup restaurado", programa.ConfirmarRestauracao(conferido));
        Assert.Equal(1, programa.Pacientes("Vinda do Backup"));
    }
}
