/*
 * Runs backups serialized through one semaphore, so a shutdown backup and a periodic backup never
 * overlap. Before the backup, the restore coordinator must grant a maintenance handle (shutdown)
 * or an access handle (periodic). When the server is being stopped, the backup runs first and
 * access is then blocked and drained before it is sealed. A hosted loop waits for activation,
 * backs up once at once, then repeats every five minutes.
 */
using GalsaRen.Web.Middleware;
using Microsoft.Extensions.Hosting;

namespace GalsaRen.Web.Services;

public sealed class ServicoBackupEncerramento : IDisposable
{
    private IExecutorBackupEncerramento executor;
    private CoordenadorRestauracao operacoes;
    /// <summary>
    /// Capacity one: PrepararSaidaAsync and CicloPeriodicoAsync wait here in turn and release in
    /// finally, even on failure.
    /// </summary>
    private readonly SemaphoreSlim fila = new(1, 1);

    public ServicoBackupEncerramento(IExecutorBackupEncerramento executor, CoordenadorRestauracao operacoes)
    {
        this.executor = executor;
        this.operacoes = operacoes;
    }

    public bool Disponivel => executor.RecuperacaoPortatilVerificada;
    public bool AceitaAtivacao => executor is IAtivacaoBackupPortatil;
    public ResultadoBackupSaida? UltimoResultado { get; private set; }

    public async Task AguardarAtivacao(CancellationToken token)
    {
        if (executor is IAtivacaoBackupPortatil ativacao) await ativacao.AguardarAtivacao(token);
    }

    /// <summary>
    /// Any exception except OutOfMemoryException, cancellation included, becomes a Falhou result
    /// instead of propagating.
    /// </summary>
    private async Task<ResultadoBackupSaida> ExecutarSeguroAsync(CancellationToken token)
    {
        if (!Disponivel)
            return await new BackupEncerramentoPendente().ExecutarAsync(token);
        try
        {
            return await executor.ExecutarAsync(token);
        }
        catch (Exception excecao) when (excecao is not OutOfMemoryException)
        {
            return new("Falhou", "Não foi possível concluir o backup. Suas gravações confirmadas foram preservadas. Você pode encerrar e tentar novamente depois.");
        }
    }

    /// <summary>
    /// Repeats block-and-drain until sealing succeeds; only the token can end the loop early.
    /// </summary>
    private async Task<ResultadoBackupSaida> ConcluirEncerramentoJaBloqueadoAsync(CancellationToken token)
    {
        do
        {
            await operacoes.BloquearEDrenar().WaitAsync(token);
        } while (!operacoes.SelarSeDrenado());

        return UltimoResultado = new("Bloqueado", "Encerramento seguro solicitado. O acesso já estava bloqueado; nenhum backup foi exportado.");
    }

    public async Task<ResultadoBackupSaida> PrepararSaidaAsync(CancellationToken token = default, bool pararServidor = false)
    {
        await fila.WaitAsync(token);
        try
        {
            // A shutdown already begun elsewhere ends here without exporting a backup.
            if (pararServidor && operacoes.EncerramentoIniciado)
                return await ConcluirEncerramentoJaBloqueadoAsync(token);
            // Without verified recovery, an ordinary exit skips the maintenance handle entirely.
            if (!Disponivel && !pararServidor)
                return UltimoResultado = await ExecutarSeguroAsync(token);
            using (var manutencao = await operacoes.ManutencaoAsync(token))
            {
                // A null handle means maintenance was refused; a shutdown that started meanwhile
                // is finished rather than reported as busy.
                if (manutencao is null)
                {
                    if (pararServidor && operacoes.EncerramentoIniciado)
                        return await ConcluirEncerramentoJaBloqueadoAsync(token);
                    return new("Ocupado", "Aguarde as operações em andamento antes de encerrar.");
                }
                UltimoResultado = await ExecutarSeguroAsync(token);
                // Blocking starts while the maintenance handle is still held; the drain is awaited
                // only after the using block disposes the handle.
                if (pararServidor)
                    operacoes.BloquearEDrenar();
            }

            if (pararServidor)
            {
                await operacoes.BloquearEDrenar().WaitAsync(token);
                // When sealing fails, Ocupado is returned, but UltimoResultado keeps the backup
                // outcome already recorded.
                if (!operacoes.SelarSeDrenado())
                    return new("Ocupado", "Aguarde a conclusão das operações.");
            }

            return UltimoResultado;
        }
        catch (TimeoutException)
        {
            return new("Ocupado", "Há uma operação em andamento. Nenhum processo foi interrompido à força.");
        }
        finally
        {
            fila.Release();
        }
    }

    public async Task<ResultadoBackupSaida> CicloPeriodicoAsync(CancellationToken token = default)
    {
        // Checked before waiting on the semaphore, so an unprovisioned service returns at once.
        if (!Disponivel) return new("Bloqueado", "Backup automático não provisionado.");
        await fila.WaitAsync(token);
        try
        {
            using var acesso = operacoes.Entrar();
            // A null handle means shutdown or maintenance holds access; no backup runs and
            // UltimoResultado is untouched.
            if (acesso is null) return new("Ocupado", "Encerramento ou manutenção em andamento.");
            return UltimoResultado = await ExecutarSeguroAsync(token);
        }
        finally
        {
            fila.Release();
        }
    }

    public void Dispose() => fila.Dispose();
}

public sealed class BackupEnquantoAberto : BackgroundService
{
    private ServicoBackupEncerramento backup;
    private TimeProvider tempo;
    public BackupEnquantoAberto(ServicoBackupEncerramento backup, TimeProvider tempo)
    {
        this.backup = backup;
        this.tempo = tempo;
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        try
        {
            // Returns immediately when the executor has no activation step; otherwise it waits
            // until recovery is validated.
            await backup.AguardarAtivacao(token);
            // If recovery is still unverified after activation, the loop never starts for this
            // run.
            if (!backup.Disponivel)
                return;
            // The injected TimeProvider drives the ticks, so a substitute provider can advance
            // time in tests.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5), tempo);
            // The first backup runs right away; each later one follows a five-minute tick.
            await backup.CicloPeriodicoAsync(token);
            while (await timer.WaitForNextTickAsync(token))
                await backup.CicloPeriodicoAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
