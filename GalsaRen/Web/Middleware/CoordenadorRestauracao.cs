/*
 * Coordinates ordinary work with the operations that need the data alone (restore, backup at exit)
 * and with the licence block. Each request or background job enters and gets a handle; maintenance
 * waits until every handle is gone and then holds access alone. A block refuses new entries and
 * drains the open ones; sealing a drained block starts the shutdown, which never reopens, while a
 * block without seal reopens after a successful licence validation.
 */
namespace GalsaRen.Web.Middleware;

public sealed class CoordenadorRestauracao
{
    private static readonly TimeSpan PrazoDrenagem = TimeSpan.FromSeconds(30);
    private readonly object sync = new();
    private int ativos;
    private bool manutencao, bloqueado, selado;
    private TaskCompletionSource drenado = NovaEspera(true);

    public bool EncerramentoIniciado { get { lock (sync) return selado; } }

    /// <summary>
    /// Returns null while maintenance or shutdown holds access; a licence block also refuses,
    /// unless respeitarBloqueio is false (background jobs that check the licence themselves).
    /// </summary>
    public IDisposable? Entrar(bool respeitarBloqueio = true)
    {
        lock (sync)
        {
            if (selado || manutencao || bloqueado && respeitarBloqueio) return null;
            AbrirUm();
            return new Acesso(this);
        }
    }

    /// <summary>
    /// Refuses new entries, waits for the open ones and returns the exclusive handle; null when a
    /// block, a shutdown or another maintenance holds access. Open work that does not end within
    /// the deadline gives TimeoutException, and access is reopened.
    /// </summary>
    public async Task<IDisposable?> ManutencaoAsync(CancellationToken token)
    {
        Task espera;
        lock (sync)
        {
            if (selado || bloqueado || manutencao) return null;
            manutencao = true;
            espera = drenado.Task;
        }
        try
        {
            await espera.WaitAsync(PrazoDrenagem, token);
        }
        catch
        {
            lock (sync) manutencao = false;
            throw;
        }
        lock (sync)
        {
            AbrirUm();
            return new Acesso(this, true);
        }
    }

    /// <summary>
    /// Blocks new entries and returns a task that ends when every open handle, the maintenance one
    /// included, is released.
    /// </summary>
    public Task BloquearEDrenar()
    {
        lock (sync)
        {
            bloqueado = true;
            return drenado.Task;
        }
    }

    /// <summary>
    /// Seals a drained block for shutdown; false when work is still open or nothing is blocked.
    /// </summary>
    public bool SelarSeDrenado()
    {
        lock (sync)
        {
            if (!bloqueado || ativos > 0) return selado;
            selado = true;
            return true;
        }
    }

    /// <summary>
    /// Lifts a licence block after a validation that allows use; a sealed shutdown stays closed.
    /// </summary>
    public bool ReabrirAposValidacao()
    {
        lock (sync)
        {
            if (selado) return false;
            bloqueado = false;
            return true;
        }
    }

    private static TaskCompletionSource NovaEspera(bool concluida)
    {
        var espera = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (concluida) espera.SetResult();
        return espera;
    }

    private void AbrirUm()
    {
        if (ativos++ == 0) drenado = NovaEspera(false);
    }

    private void Sair(bool deManutencao)
    {
        lock (sync)
        {
            if (deManutencao) manutencao = false;
            if (--ativos == 0) drenado.TrySetResult();
        }
    }

    private sealed class Acesso(CoordenadorRestauracao dono, bool deManutencao = false) : IDisposable
    {
        private int liberado;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref liberado, 1) == 0) dono.Sair(deManutencao);
        }
    }
}
