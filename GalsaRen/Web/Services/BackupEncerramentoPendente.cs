/*
 * Logout backup result that always reports the backup as blocked, with a message saying the
 * session can still be closed.
 */
namespace GalsaRen.Web.Services;

public sealed record ResultadoBackupSaida(string Estado, string Mensagem)
{
    /// <summary>
    /// Only these two states count as done, so "Bloqueado" gives false.
    /// </summary>
    public bool Concluido => Estado is "Concluido" or "SemAlteracoes";
}

/// <summary>
/// Backup portátil depende de recuperação da chave do banco.
/// </summary>
public sealed class BackupEncerramentoPendente : IExecutorBackupEncerramento
{
    public bool RecuperacaoPortatilVerificada => false;
    /// <summary>
    /// Returns an already finished task and ignores the token.
    /// </summary>
    public Task<ResultadoBackupSaida> ExecutarAsync(CancellationToken token) => Task.FromResult(new ResultadoBackupSaida(
        "Bloqueado",
        "O backup automático ainda não está disponível: a recuperação da chave precisa ser configurada e validada. Você pode encerrar a sessão."));
}
