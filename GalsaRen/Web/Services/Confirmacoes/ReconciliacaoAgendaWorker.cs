/*
 * Runs agenda reconciliation in the background, one attempt about every 20 seconds until the host
 * stops. Each attempt gets a fresh service scope. Any failure other than shutdown is logged by
 * exception type only, and the loop carries on.
 */
using GalsaRen.Web.Middleware;

namespace GalsaRen.Web.Services.Confirmacoes;
public sealed class ReconciliacaoAgendaWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes; private readonly ILogger<ReconciliacaoAgendaWorker> _log;
    public ReconciliacaoAgendaWorker(IServiceScopeFactory scopes, ILogger<ReconciliacaoAgendaWorker> log)
    { _scopes = scopes; _log = log; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                // BloquearSeNecessario runs before Estado() is read, so the check below sees the
                // state it may have just changed.
                var f = scope.ServiceProvider.GetService<FiscalizacaoLicenca>(); f?.BloquearSeNecessario();
                // Entrar may yield null. The using releases whatever was obtained when the try
                // block ends, after the reconciliation call.
                using var operacao = scope.ServiceProvider.GetService<CoordenadorRestauracao>()?.Entrar(false);
                // A 70-second deadline tied to shutdown; hitting it raises a cancellation that the
                // first catch ignores, so it is logged as a warning and retried.
                using var prazo = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken); prazo.CancelAfter(TimeSpan.FromSeconds(70));
                // Reconciliation runs when no FiscalizacaoLicenca is registered, or when Entrar
                // returned a value and the state is not blocked.
                if (f is null || (operacao != null && f.Estado().Bloqueado is false)) await scope.ServiceProvider.GetRequiredService<CentralConfirmacoesHttp>().RecuperarAlteracaoAplicadaAsync(prazo.Token);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning("Reconciliacao de agenda pendente; nova tentativa automatica. Tipo: {Tipo}", ex.GetType().Name);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
