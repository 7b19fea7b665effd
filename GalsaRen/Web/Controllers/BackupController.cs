/*
 * Runs the signed-in user's manual backups and restores against the application's SQLite file. For
 * a backup, the user's access password is checked, the service builds the encrypted file, and the
 * file's SHA-256 is parked in the memory cache until the client confirms it. For a restore, the
 * upload is written to a temporary folder next to the database, decrypted if needed, validated and
 * checked for a single matching owner document, and then parked in the cache under a token.
 * ConfirmarRestauracao performs the overwrite only with that token and the same user id, within
 * ten minutes. Each cache entry lives ten minutes.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.IO;
using System.Data.Common;
using GalsaRen.Web.Services;

namespace GalsaRen.Web.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, and no response may be stored by caches, since
    /// responses carry backup bytes and restore previews.
    /// </summary>
    [Authorize, ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public class BackupController : Controller
    {
        private readonly AppDbContext _context;
        private readonly BackupPortatilService _backup;
        /// <summary>
        /// Holds the pending entries keyed "backup-manual:" and "restauracao:" that link each first
        /// request to its confirming request; they live only in this process's memory.
        /// </summary>
        private readonly IMemoryCache _cache;
        public BackupController(AppDbContext context, BackupPortatilService backup, IMemoryCache cache) { _context = context; _backup = backup; _cache = cache; }

        public IActionResult Index()
        {
            ViewBag.UltimoBackup = _backup.UltimoManual;
            return View();
        }

        /// <summary>
        /// Takes the user id from the NameIdentifier claim and loads that account untracked. A null
        /// or empty password, or one that fails hash verification, throws. The returned password is
        /// the same text the caller passed in, so the verified login password becomes the backup
        /// secret.
        /// </summary>
        private async Task<string> SenhaBackupAsync(string? senha)
        {
            if (!int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id)) throw new InvalidOperationException();
            var conta = await _context.UsuariosAcesso.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
            if (conta is null) throw new InvalidOperationException();
            if (string.IsNullOrEmpty(senha) || new PasswordHasher<UsuarioAcesso>().VerifyHashedPassword(conta, conta.SenhaHash, senha) == PasswordVerificationResult.Failed) throw new InvalidOperationException("Senha de acesso inválida.");
            return senha;
        }

        /// <summary>
        /// Resolves the context's connection to an absolute path of an existing local file and
        /// returns a read-only, non-pooled builder for it. In-memory and "file:" URI sources are
        /// refused. As an example, "|DataDirectory|/app.db" with no DataDirectory set becomes
        /// AppContext.BaseDirectory plus "app.db". A missing file throws instead of letting SQLite
        /// create an empty one.
        /// </summary>
        private SqliteConnectionStringBuilder BancoExistente()
        {
            var conexao = (SqliteConnection)_context.Database.GetDbConnection();
            var builder = new SqliteConnectionStringBuilder(conexao.ConnectionString);
            var origem = conexao.DataSource;
            if (builder.Mode == SqliteOpenMode.Memory || string.IsNullOrWhiteSpace(origem) || origem == ":memory:" || origem.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("O backup exige um banco SQLite local existente.");
            if (origem.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase)) origem = Path.Combine(AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppContext.BaseDirectory, origem["|DataDirectory|".Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            origem = Path.GetFullPath(origem);
            if (!System.IO.File.Exists(origem)) throw new FileNotFoundException("O banco de dados configurado não foi encontrado. Nenhum banco foi criado.");
            builder.DataSource = origem;
            // With pooling off, disposing a connection closes the file handle, so the folder and
            // file can be deleted or replaced afterwards.
            builder.Pooling = false;
            builder.Mode = SqliteOpenMode.ReadOnly;
            return builder;
        }

        /// <summary>
        /// Returns an unopened standalone connection; callers open and dispose it.
        /// </summary>
        private static SqliteConnection Arquivo(string caminho, SqliteOpenMode modo) => new(new SqliteConnectionStringBuilder { DataSource = caminho, Mode = modo, Pooling = false }.ToString());

        /// <summary>
        /// A healthy database makes integrity_check return exactly one row, "ok". Any other first
        /// row, or a second row, counts as failure.
        /// </summary>
        private static void ValidarIntegridade(SqliteConnection banco)
        {
            using var comando = banco.CreateCommand();
            comando.CommandText = "PRAGMA integrity_check;";
            using var leitor = comando.ExecuteReader();
            var resultado = leitor.Read() && leitor.GetString(0) == "ok";
            if (!resultado || leitor.Read()) throw new InvalidOperationException("O arquivo não passou na verificação de integridade.");
        }

        /// <summary>
        /// Removes the file and its "-wal" and "-shm" sidecars. A null path does nothing, and
        /// delete errors are swallowed so cleanup cannot replace the real outcome.
        /// </summary>
        private static void LimparTemporario(string? caminho)
        {
            if (caminho is null) return;
            foreach (var item in new[] { caminho, caminho + "-wal", caminho + "-shm" })
            {
                try { System.IO.File.Delete(item); } catch { }
            }
        }

        /// <summary>
        /// The table name is quoted as an identifier. A missing table makes the query throw a
        /// SqliteException.
        /// </summary>
        private static long Contar(SqliteConnection banco, string tabela)
        {
            using var comando = banco.CreateCommand();
            comando.CommandText = "SELECT COUNT(*) FROM \"" + tabela + "\"";
            return Convert.ToInt64(comando.ExecuteScalar());
        }

        /// <summary>
        /// The keys are display labels mapped to physical tables; for example, "Prontuarios" counts
        /// EvolucoesProntuario. Both sides of the restore preview use this same mapping.
        /// </summary>
        private static Dictionary<string, long> Resumo(SqliteConnection banco) => new(StringComparer.Ordinal)
        {
            ["Pacientes"] = Contar(banco, "Pacientes"),
            ["Prontuarios"] = Contar(banco, "EvolucoesProntuario"),
            ["Agendamentos"] = Contar(banco, "Agendamentos"),
            ["Recebimentos"] = Contar(banco, "RecebimentosSessoes"),
            ["Supervisoes"] = Contar(banco, "SupervisoesProntuario")
        };

        /// <summary>
        /// Gathers distinct values from up to four table/column pairs, passed through
        /// DestinoRestauracao.Documento, and keeps only results of length 11 or 14. Exactly one
        /// distinct value must remain. For example, the same document in UsuariosAcesso and
        /// LicencasLocais gives one value and passes, while two different documents, or none, throw
        /// BackupIncompativelException.
        /// </summary>
        private static string Titular(SqliteConnection banco)
        {
            var documentos = new HashSet<string>(StringComparer.Ordinal);
            void Adicionar(string tabela, string coluna)
            {
                using var existe = banco.CreateCommand();
                existe.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$c";
                existe.Parameters.AddWithValue("$t", tabela);
                existe.Parameters.AddWithValue("$c", coluna);
                if (Convert.ToInt64(existe.ExecuteScalar()) == 0) return;
                using var comando = banco.CreateCommand();
                // Identifiers are interpolated only from the four fixed calls below.
                comando.CommandText = $"SELECT DISTINCT \"{coluna}\" FROM \"{tabela}\" WHERE \"{coluna}\" IS NOT NULL";
                using var leitor = comando.ExecuteReader();
                while (leitor.Read())
                {
                    var valor = DestinoRestauracao.Documento(leitor.GetString(0));
                    if (valor.Length is 11 or 14) documentos.Add(valor);
                }
            }
            Adicionar("UsuariosAcesso", "CpfCnpj");
            // Usernames are scanned too, so a username whose processed value has length 11 or 14
            // joins the set.
            Adicionar("UsuariosAcesso", "NomeUsuario");
            Adicionar("Psicologos", "Documento");
            Adicionar("LicencasLocais", "CpfCnpj");
            if (documentos.Count != 1) throw new BackupIncompativelException();
            return documentos.Single();
        }

        /// <summary>
        /// Applies the same rule to the signed-in account: CpfCnpj if it is non-blank, otherwise
        /// NomeUsuario. The result must have length 11 or 14.
        /// </summary>
        private string TitularAtual()
        {
            if (!int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id)) throw new BackupIncompativelException();
            var conta = _context.UsuariosAcesso.AsNoTracking().SingleOrDefault(x => x.Id == id) ?? throw new BackupIncompativelException();
            var valor = DestinoRestauracao.Documento(string.IsNullOrWhiteSpace(conta.CpfCnpj) ? conta.NomeUsuario : conta.CpfCnpj);
            if (valor.Length is not 11 and not 14) throw new BackupIncompativelException();
            return valor;
        }

        [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("login")]
        public async Task<IActionResult> Criar(string? senha)
        {
            try
            {
                // The builder is discarded; the call only makes creation fail early when no local
                // database file exists.
                BancoExistente();
                var resultado = _backup.CriarManual(await SenhaBackupAsync(senha));
                // Uppercase hex, 64 characters. The client must send it back byte for byte to
                // Confirmar.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(resultado.Conteudo));
                var id = Guid.NewGuid().ToString("N");
                // If Confirmar never arrives within ten minutes, ConfirmarManual never runs for
                // this backup.
                _cache.Set("backup-manual:" + id, new BackupPendente(hash, resultado.DadosAlteradosEmUtc), TimeSpan.FromMinutes(10));
                Response.Headers["X-GalsaRen-Backup-Id"] = id;
                Response.Headers["X-GalsaRen-Backup-Sha256"] = hash;
                return File(resultado.Conteudo, "application/octet-stream", $"galsaren-manual-{DateTime.Now:yyyy-MM-dd-HHmmss}.galsaren");
            }
            catch (Exception)
            {
                TempData["Erro"] = "Não foi possível criar o backup criptografado. Confira a senha de acesso. Os dados instalados foram preservados.";
                return RedirectToAction(nameof(Index));
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult Confirmar(string? id, string? hash)
        {
            // The id must be 32 characters, matching Guid "N" format, and the hash 64.
            // FixedTimeEquals compares ASCII bytes exactly, so a lowercase hex hash is rejected.
            if (id?.Length != 32 || hash?.Length != 64 || !_cache.TryGetValue("backup-manual:" + id, out BackupPendente? pendente) || pendente is null || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(pendente.Hash), System.Text.Encoding.ASCII.GetBytes(hash))) return BadRequest();
            _backup.ConfirmarManual(pendente.DadosAlteradosEmUtc);
            // Removing the entry makes a second confirmation of the same id return BadRequest.
            _cache.Remove("backup-manual:" + id);
            return NoContent();
        }

        /// <summary>
        /// The request limits are 3,968 bytes above the file cap checked below, so an upload at the
        /// cap still fits with the other form fields.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("login"), RequestSizeLimit(134_230_016), RequestFormLimits(MultipartBodyLengthLimit = 134_230_016L)]
        public IActionResult Restaurar(IFormFile? arquivoBackup, string? credencialBackup)
        {
            if (arquivoBackup is null || arquivoBackup.Length == 0) { TempData["Erro"] = "Selecione um arquivo de backup."; return RedirectToAction(nameof(Index)); }
            // The extension, case-insensitive, picks the path: .galsaren is decrypted, .db is used
            // as-is, and anything else is rejected.
            var portatil = string.Equals(Path.GetExtension(arquivoBackup.FileName), ".galsaren", StringComparison.OrdinalIgnoreCase);
            if ((!portatil && !string.Equals(Path.GetExtension(arquivoBackup.FileName), ".db", StringComparison.OrdinalIgnoreCase)) || arquivoBackup.Length > 134_226_048L) { TempData["Erro"] = "Selecione um backup .db ou .galsaren compatível (até 128 MiB mais os metadados do contêiner)."; return RedirectToAction(nameof(Index)); }
            // && binds tighter than ||, so a credential is accepted at 8–256 characters, or at
            // exactly 5 ASCII digits; "12345" passes, while "1234" and "abcde" fail. A null
            // credential fails both tests.
            var credencialPortatil = credencialBackup?.Length is >= 8 and <= 256 || credencialBackup?.Length == 5 && credencialBackup.All(char.IsAsciiDigit);
            if (portatil && !credencialPortatil) { TempData["Erro"] = "Informe a senha de acesso usada no backup ou, para backup antigo, os cinco dígitos ou a credencial original."; return RedirectToAction(nameof(Index)); }
            // These stay null until created, so the finally block removes only what exists.
            string? pasta = null, recebido = null, descriptografado = null;
            // Becomes true once the cache entry owns the folder; after that the finally block must
            // leave the folder for ConfirmarRestauracao.
            var restaurado = false;
            try
            {
                var destino = BancoExistente();
                var diretorio = Path.GetDirectoryName(destino.DataSource)!;
                // The folder is created beside the database under a random name.
                pasta = Path.Combine(diretorio, ".restaurar-" + Guid.NewGuid().ToString("N"));
                recebido = Path.Combine(pasta, "recebido" + (portatil ? ".galsaren" : ".db"));
                descriptografado = Path.Combine(pasta, "validado.db");
                ArquivosBackupPortatil.PastaPrivada(pasta);
                // CreateNew throws if the file somehow already exists, so nothing is overwritten.
                using (var saida = new FileStream(recebido, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    arquivoBackup.CopyTo(saida);
                DescritorPortatil? descritor = null;
                if (portatil) descritor = _backup.RecuperarArquivoComSenha(recebido, descriptografado, credencialBackup!);
                var candidato = portatil ? descriptografado! : recebido;
                using (var backupSemSenha = Arquivo(candidato, SqliteOpenMode.ReadOnly))
                {
                    backupSemSenha.Open();
                    ValidacaoBackupSqlite.Validar(backupSemSenha, true, null);
                }
                var alteracaoOrigem = BackupPortatilService.AlteracaoEfetiva(candidato);
                // For version-2 descriptors, the decrypted file's effective change time must exist
                // and equal OrdemUtc to the tick; otherwise the backup is treated as incompatible.
                if (descritor?.Versao == 2 && (alteracaoOrigem is null || alteracaoOrigem.Value.Ticks != descritor.OrdemUtc)) throw new BackupIncompativelException();
                var alteracaoDestino = BackupPortatilService.AlteracaoEfetiva(destino.DataSource);
                Dictionary<string, long> resumoOrigem;
                using (var backupSemSenha = Arquivo(candidato, SqliteOpenMode.ReadOnly))
                {
                    backupSemSenha.Open();
                    // The backup's single owner document must equal the signed-in account's
                    // document.
                    if (Titular(backupSemSenha) != TitularAtual()) throw new BackupTitularDivergenteException();
                    resumoOrigem = Resumo(backupSemSenha);
                }
                bool vazio;
                Dictionary<string, long> resumoDestino;
                using (var atual = Arquivo(destino.DataSource, SqliteOpenMode.ReadOnly))
                {
                    atual.Open();
                    using var transacao = atual.BeginTransaction();
                    // Whether the current database counts as empty is kept both for the preview
                    // and in the pending entry.
                    vazio = DestinoRestauracao.EstaVazio(atual, transacao);
                    resumoDestino = Resumo(atual);
                }
                // TitularAtual above already parsed this claim successfully, so Parse succeeds
                // here.
                var usuarioId = int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
                var token = Guid.NewGuid().ToString("N");
                var pendente = new RestauracaoPendente(pasta, candidato, alteracaoOrigem, alteracaoDestino, vazio, usuarioId, TitularAtual());
                // When the entry expires or is removed, the callback deletes its folder and
                // ignores I/O and permission errors.
                _cache.Set("restauracao:" + token, pendente, new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(10)).RegisterPostEvictionCallback((_, valor, _, _) =>
                {
                    if (valor is RestauracaoPendente limpar)
                        try { if (Directory.Exists(limpar.Pasta)) Directory.Delete(limpar.Pasta, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }));
                // This is set before the view is built so the finally block keeps the validated
                // file.
                restaurado = true;
                ViewBag.Token = token;
                ViewBag.Origem = alteracaoOrigem;
                ViewBag.Destino = alteracaoDestino;
                ViewBag.DestinoVazio = vazio;
                ViewBag.ResumoOrigem = resumoOrigem;
                ViewBag.ResumoDestino = resumoDestino;
                return View("ConfirmarRestauracao");
            }
            catch (BackupTitularDivergenteException) { TempData["Erro"] = "Este backup pertence a outro titular e não pode ser restaurado nesta instalação."; }
            catch (BackupIncompativelException) { TempData["Erro"] = "O arquivo não é um backup Eu, Psi compatível, íntegro e completo. Nenhum dado foi restaurado."; }
            catch (CryptographicException) { TempData["Erro"] = "Não foi possível abrir o backup. Confira a senha de acesso usada no backup ou, para backup antigo, os cinco dígitos ou a credencial original."; }
            catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6) { TempData["Erro"] = "O banco está em uso. Aguarde o término das operações e tente novamente. Nenhum dado foi restaurado."; }
            catch (Exception)
            {
                TempData["Erro"] = "Não foi possível validar ou concluir a restauração. Os dados anteriores foram preservados. Confira o arquivo e tente novamente.";
            }
            finally
            {
                // On any failure, the received and decrypted files, their sidecars and the folder
                // are all removed.
                if (!restaurado)
                {
                    LimparTemporario(recebido);
                    LimparTemporario(descriptografado);
                    try { if (pasta is not null && Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            return RedirectToAction(nameof(Index));
        }

        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult ConfirmarRestauracao(string? token)
        {
            // A null, expired or already-used token, or a different user id, ends here without
            // touching the database.
            if (!_cache.TryGetValue("restauracao:" + token, out RestauracaoPendente? pendente) || pendente is null || !int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var usuarioId) || usuarioId != pendente.UsuarioId)
            {
                TempData["Erro"] = "A confirmação expirou. Selecione o backup novamente.";
                return RedirectToAction(nameof(Index));
            }
            try
            {
                var destino = BancoExistente();
                using (var candidato = Arquivo(pendente.Banco, SqliteOpenMode.ReadOnly))
                {
                    candidato.Open();
                    // The owner is checked again, both in the file and in the current account,
                    // because either could change during the ten-minute window.
                    if (Titular(candidato) != pendente.Titular || TitularAtual() != pendente.Titular) throw new BackupTitularDivergenteException();
                }
                new RestauracaoBackupService(_context).Restaurar(destino, pendente.Banco);
                TempData["Sucesso"] = "Backup restaurado. A licença e o acesso desta instalação foram preservados.";
            }
            catch (BackupTitularDivergenteException) { TempData["Erro"] = "A restauração foi bloqueada porque o titular não corresponde a esta instalação."; }
            catch (Exception)
            {
                TempData["Erro"] = "Não foi possível concluir a restauração. Os dados anteriores foram preservados.";
            }
            finally
            {
                // Runs whatever the outcome, so a token works once. The folder is also deleted
                // directly, so cleanup does not depend on when the eviction callback runs.
                _cache.Remove("restauracao:" + token);
                try { if (Directory.Exists(pendente.Pasta)) Directory.Delete(pendente.Pasta, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Holds the hash sent to the client and the data-change time passed to ConfirmarManual.
        /// </summary>
        private sealed record BackupPendente(string Hash, DateTime DadosAlteradosEmUtc);
        /// <summary>
        /// Holds the temporary folder and validated file path, both change times, the emptiness
        /// flag, and the user id and owner document that confirmation must match.
        /// </summary>
        private sealed record RestauracaoPendente(string Pasta, string Banco, DateTime? OrigemUtc, DateTime? DestinoUtc, bool DestinoVazio, int UsuarioId, string Titular);
    }
}
