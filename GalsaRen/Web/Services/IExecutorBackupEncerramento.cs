/*
 * Backup run contract that returns a result and exposes a portable-recovery verification flag.
 */
namespace GalsaRen.Web.Services;
public interface IExecutorBackupEncerramento
{
    bool RecuperacaoPortatilVerificada { get; }
    Task<ResultadoBackupSaida> ExecutarAsync(CancellationToken token);
}
