/*
 * Produces the simulated end-of-day confirmation reports in the background, trying about every 20
 * seconds until the host stops. It applies the same scope, licence and Entrar gating as the
 * reconciliation worker. Failures are logged as errors by type name only.
 */
using GalsaRen.Contratos;
using GalsaRen.Web.Middleware;

namespace GalsaRen.Web.Services.Confirmacoes;
public sealed class RelatoriosConfirmacoesWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes; private readonly ILogger<RelatoriosConfirmacoesWorker> _log;
    public RelatoriosConfirmacoesWorker(IServiceScopeFactory scopes, ILogger<RelatoriosConfirmacoesWorker> log)
    { _scopes = scopes; _log = log; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var f = scope.ServiceProvider.GetService<FiscalizacaoLicenca>(); f?.BloquearSeNecessario();
                using var operacao = scope.ServiceProvider.GetService<CoordenadorRestauracao>()?.Entrar(false);
                // Always passes the Confirmado transport result. Unlike reconciliation, this call
                // has no deadline of its own; only shutdown cancels it.
                if (f is null || (operacao != null && f.Estado().Bloqueado is false)) await scope.ServiceProvider.GetRequiredService<CentralConfirmacoesSimulada>().ProcessarRelatorios23h59Async(ResultadoTransporteSimulado.Confirmado, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError("Falha no relatorio simulado: {Tipo}", ex.GetType().Name); }
            // A cancelled delay means shutdown, so the loop ends instead of starting another
            // attempt.
            try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
