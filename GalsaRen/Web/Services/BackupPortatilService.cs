/*
 * Locates the SQLite database file from the DefaultConnection string and keeps encrypted portable
 * backups in Backups/Portatil beside it. Recovery is set up and validated through a keychain
 * there; validation releases anyone waiting for activation. Automatic backups feed a key derived
 * from the keychain to MotorBackupPortatil. Manual exports copy the live database into a temporary
 * private folder, validate the snapshot, encrypt it, and read it back before returning bytes.
 * Restores choose between the password format and the key format.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalsaRen.Web.Services;

public sealed class BackupPortatilService : IExecutorBackupEncerramento, IAtivacaoBackupPortatil
{
    private readonly IConfiguration config;
    /// <summary>
    /// Continuations run asynchronously, so code waiting in AguardarAtivacao never resumes inline
    /// on the thread that calls Validar.
    /// </summary>
    private readonly TaskCompletionSource ativada = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public BackupPortatilService(IConfiguration config) => this.config = config;

    public string Banco
    {
        // Recomputed on every access. It throws InvalidOperationException for in-memory, empty or
        // file: sources and FileNotFoundException when the file is absent.
        get
        {
            var builder = new SqliteConnectionStringBuilder(config.GetConnectionString("DefaultConnection"));
            if (builder.Mode == SqliteOpenMode.Memory || string.IsNullOrWhiteSpace(builder.DataSource) ||
                builder.DataSource == ":memory:" || builder.DataSource.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();
            var caminho = builder.DataSource;
            // The 15-character |DataDirectory| prefix is replaced: "|DataDirectory|\bella.db"
            // becomes bella.db under the DataDirectory setting, or under the application base
            // directory when that setting is unset.
            if (caminho.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
                caminho = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppContext.BaseDirectory,
                    caminho[15..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            caminho = Path.GetFullPath(caminho);
            ArquivosBackupPortatil.Conferir(caminho);
            if (!File.Exists(caminho)) throw new FileNotFoundException();
            return caminho;
        }
    }

    /// <summary>
    /// Depends on Banco, so it throws whenever the database path is rejected.
    /// </summary>
    public string Pasta => Path.Combine(Path.GetDirectoryName(Banco)!, "Backups", "Portatil");
    private ChaveiroBackupPortatil Chaveiro => new(Path.Combine(Pasta, "Chaveiro"));
    public string Situacao
    {
        // Any failure except OutOfMemoryException reads as Bloqueado; platforms other than Windows
        // report PlataformaNaoHomologada.
        get
        {
#pragma warning disable CA1416
            try { return OperatingSystem.IsWindows() ? Chaveiro.Situacao : "PlataformaNaoHomologada"; }
            catch (Exception excecao) when (excecao is not OutOfMemoryException) { return "Bloqueado"; }
#pragma warning restore CA1416
        }
    }
    public bool RecuperacaoPortatilVerificada => Situacao == "Pronto";
    public async Task AguardarAtivacao(CancellationToken token)
    {
        // Returns at once when already verified; otherwise it waits for a successful Validar or
        // for cancellation.
        if (!RecuperacaoPortatilVerificada) await ativada.Task.WaitAsync(token);
    }
    public void Configurar(string titular, string segredo, string confirmacao)
    {
#pragma warning disable CA1416
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
#pragma warning restore CA1416
        var automaticos = Path.Combine(Pasta, "Automaticos");
        ArquivosBackupPortatil.Conferir(automaticos);
        // Any file in Automaticos blocks reconfiguration, so a new key never replaces the one that
        // encrypted existing copies.
        if (Directory.Exists(automaticos) && Directory.EnumerateFiles(automaticos).Any())
            throw new InvalidOperationException("Preserve as copias existentes e recupere o chaveiro; nao substitua a chave.");
        ArquivosBackupPortatil.PastaPrivada(Pasta);
        Chaveiro.Configurar(titular, segredo, confirmacao);
    }
    public void Validar(string titular, string segredo, bool guardadoFora)
    {
        Chaveiro.Validar(titular, segredo, guardadoFora);
        // Reached only when keychain validation did not throw; TrySetResult makes repeated
        // validations harmless.
        ativada.TrySetResult();
    }
    public Task<ResultadoBackupSaida> ExecutarAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Unverified recovery delegates to the pending executor instead of opening the keychain.
        if (!RecuperacaoPortatilVerificada)
            return new BackupEncerramentoPendente().ExecutarAsync(token);
        var (chave, envelope) = Chaveiro.Abrir();
        try
        {
            // The first 16 bytes of the key's SHA-256 form a Guid, so the same key always yields
            // the same control id.
            var controle = new Guid(SHA256.HashData(chave).AsSpan(..16));
            var resultado = new MotorBackupPortatil(new(Banco, Pasta, controle),
                new ProtecaoBackupPortatil(chave, envelope)).Executar();
            // Engine states are mapped: Criado becomes Concluido, CriadoComAvisoRotacao becomes
            // Concluido with a rotation warning, both no-change states become SemAlteracoes, and
            // any other state passes through with the engine's message.
            return Task.FromResult<ResultadoBackupSaida>(resultado.Estado == "CriadoComAvisoRotacao"
                ? new("Concluido", "Backup criptografado concluído. Não foi possível remover todas as cópias automáticas excedentes; as anteriores foram preservadas.")
                : new(resultado.Estado == "Criado" ? "Concluido"
                    : resultado.Estado is "SemAlteracoes" or "RecuperadoSemAlteracoes" ? "SemAlteracoes" : resultado.Estado, resultado.Mensagem));
        }
        finally { CryptographicOperations.ZeroMemory(chave); }
    }
    private string EstadoManual => Path.Combine(Pasta, "ultimo-backup-manual.json");
    public UltimoBackupManual? UltimoManual
    {
        get
        {
            // A missing, unreadable or malformed record yields null, not an error.
            try { return File.Exists(EstadoManual) ? JsonSerializer.Deserialize<UltimoBackupManual>(File.ReadAllText(EstadoManual)) : null; }
            catch (Exception excecao) when (excecao is IOException or JsonException or UnauthorizedAccessException) { return null; }
        }
    }
    internal static DateTime? AlteracaoEfetiva(string banco)
    {
        using var conexao = OrigemBackupPortatil.Abrir(banco, SqliteOpenMode.ReadOnly);
        using var exists = conexao.CreateCommand();
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='EstadoBackupDados'";
        // Databases without the EstadoBackupDados table yield null.
        if (Convert.ToInt64(exists.ExecuteScalar()) != 1) return null;
        using var consulta = conexao.CreateCommand();
        consulta.CommandText = "SELECT AlteradoEmUtc FROM EstadoBackupDados WHERE Id=1";
        // Text without an offset is treated as UTC; unparsable or missing values yield null.
        return DateTime.TryParse(consulta.ExecuteScalar()?.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var valor) ? valor : null;
    }
    private static void ValidarSnapshotCriado(SqliteConnection banco)
    {
        ValidacaoBackupSqlite.Integridade(banco);
        using var comando = banco.CreateCommand();
        comando.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
        using var tabelas = comando.ExecuteReader();
        var encontradas = new HashSet<string>(StringComparer.Ordinal);
        while (tabelas.Read()) encontradas.Add(tabelas.GetString(0));
        // Every listed table must exist, otherwise the snapshot is rejected as incomplete.
        foreach (var obrigatoria in new[] { "Pacientes", "UsuariosAcesso", "LicencasLocais", "Agendamentos", "EvolucoesProntuario", "RecebimentosSessoes", "SupervisoesProntuario", "EstadoBackupDados" })
            if (!encontradas.Contains(obrigatoria)) throw new InvalidDataException("Snapshot local incompleto.");
        if (encontradas.Contains("__EFMigrationsLock"))
        {
            using var bloqueio = banco.CreateCommand();
            bloqueio.CommandText = "SELECT COUNT(*) FROM __EFMigrationsLock";
            // Any row in __EFMigrationsLock rejects the snapshot as taken mid-migration.
            if (Convert.ToInt64(bloqueio.ExecuteScalar()) != 0) throw new InvalidDataException("Migração em andamento.");
        }
    }
    public BackupManualCriado CriarManual(string senha)
    {
        // Passwords must have 1 to 256 characters.
        if (string.IsNullOrEmpty(senha) || senha.Length > 256)
            throw new InvalidOperationException("Senha de acesso inválida.");
        // A random per-call folder inside Pasta keeps concurrent exports apart; the finally block
        // removes it.
        var temporario = Path.Combine(Pasta, ".manual-" + Guid.NewGuid().ToString("N"));
        try
        {
            ArquivosBackupPortatil.PastaPrivada(temporario);
            var snapshot = Path.Combine(temporario, "snapshot.db");
            var pacote = Path.Combine(temporario, "manual.galsaren");
            using (var origem = OrigemBackupPortatil.Abrir(Banco, SqliteOpenMode.ReadOnly))
            using (var copia = OrigemBackupPortatil.Abrir(snapshot, SqliteOpenMode.ReadWriteCreate))
            {
                // SQLite's online backup copies the read-only live database into the snapshot,
                // which is validated before anything is encrypted.
                origem.BackupDatabase(copia);
                ValidarSnapshotCriado(copia);
            }
            string hash;
            using (var stream = File.OpenRead(snapshot))
                hash = Convert.ToHexString(SHA256.HashData(stream));
            var alterado = AlteracaoEfetiva(snapshot);
            if (alterado is null) throw new InvalidDataException("Estado temporal do banco indisponível.");
            // Version 2 password format uses random ids and the snapshot's recorded data-change
            // time, not the export time.
            var descritor = new DescritorPortatil(2,
                "GALSAREN-PORTATIL-SENHA-AES256GCM-V2", Guid.NewGuid(), Guid.NewGuid(),
                alterado.Value.Ticks, ImpressaoBackupPortatil.Calcular(snapshot, false),
                hash, "Manual");
            ProtecaoBackupSenha.Gravar(snapshot, pacote, descritor, senha);
            var validado = Path.Combine(temporario, "validado.db");
            // The package is decrypted into a second file and must yield the same descriptor, or
            // the export fails.
            if (ProtecaoBackupSenha.Recuperar(pacote, validado, senha, false) != descritor) throw new InvalidDataException();
            var conteudo = File.ReadAllBytes(pacote);
            // Packages of 60 bytes or fewer are rejected as empty or incomplete.
            if (conteudo.Length <= 60) throw new InvalidDataException("Pacote de backup vazio ou incompleto.");
            // The last-manual record is not written here; it changes only when ConfirmarManual is
            // called with the returned time.
            return new(conteudo, alterado.Value);
        }
        finally
        {
            // Failure to delete the temporary folder is ignored, so it cannot mask the export's
            // own result or exception.
            if (Directory.Exists(temporario))
                try { Directory.Delete(temporario, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }
    public sealed record UltimoBackupManual(DateTime CriadoEmUtc, DateTime DadosAlteradosEmUtc);
    public sealed record BackupManualCriado(byte[] Conteudo, DateTime DadosAlteradosEmUtc);
    /// <summary>
    /// Stores the current UTC time with the given data-change time, replacing any earlier record.
    /// </summary>
    public void ConfirmarManual(DateTime alteracao)
    {
        ArquivosBackupPortatil.PastaPrivada(Pasta);
        ArquivosBackupPortatil.Publicar(EstadoManual, JsonSerializer.SerializeToUtf8Bytes(
            new UltimoBackupManual(DateTime.UtcNow, alteracao)), sobrescrever: true);
    }
    /// <summary>
    /// Key-based version 1 export: it needs verified recovery, reuses the automatic control id
    /// derived from the key, and stamps the export time instead of the data-change time.
    /// </summary>
    public byte[] CriarManual()
    {
        if (!RecuperacaoPortatilVerificada)
            throw new InvalidOperationException("Configure e valide a recuperação do backup antes de exportar.");
        var (chave, envelope) = Chaveiro.Abrir();
        var temporario = Path.Combine(Pasta, ".manual-" + Guid.NewGuid().ToString("N"));
        try
        {
            ArquivosBackupPortatil.PastaPrivada(temporario);
            var snapshot = Path.Combine(temporario, "snapshot.db");
            var pacote = Path.Combine(temporario, "manual.galsaren");
            using (var origem = OrigemBackupPortatil.Abrir(Banco, SqliteOpenMode.ReadOnly))
            using (var copia = OrigemBackupPortatil.Abrir(snapshot, SqliteOpenMode.ReadWriteCreate))
            {
                origem.BackupDatabase(copia);
                ValidarSnapshotCriado(copia);
            }
            string hash;
            using (var stream = File.OpenRead(snapshot))
                hash = Convert.ToHexString(SHA256.HashData(stream));
            var descritor = new DescritorPortatil(1, "GALSAREN-PORTATIL-AES256GCM-V1",
                new Guid(SHA256.HashData(chave).AsSpan(..16)), Guid.NewGuid(), DateTimeOffset.UtcNow.UtcTicks,
                ImpressaoBackupPortatil.Calcular(snapshot, false), hash, "Manual");
            var protecao = new ProtecaoBackupPortatil(chave, envelope);
            protecao.Gravar(snapshot, pacote, descritor);
            // Verification decrypts inside the temporary folder and must return the same
            // descriptor.
            if (protecao.Verificar(pacote, temporario) != descritor) throw new InvalidDataException();
            return File.ReadAllBytes(pacote);
        }
        finally
        {
            // The key is zeroed before cleanup, whether the export succeeds or fails.
            CryptographicOperations.ZeroMemory(chave);
            if (Directory.Exists(temporario))
                try { Directory.Delete(temporario, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
    }
    public void RecuperarArquivo(string pacote, string destino, string segredo)
        => ProtecaoBackupPortatil.Recuperar(pacote, destino, segredo);
    /// <summary>
    /// The package's own format decides the path: the password format is restored with the
    /// password, and anything else goes through key-based recovery with the same string.
    /// </summary>
    internal DescritorPortatil RecuperarArquivoComSenha(string pacote, string destino, string senhaOuSegredo)
        => ProtecaoBackupSenha.EhFormatoNovo(pacote)
            ? ProtecaoBackupSenha.Recuperar(pacote, destino, senhaOuSegredo, true)
            : ProtecaoBackupPortatil.Recuperar(pacote, destino, senhaOuSegredo);
}
