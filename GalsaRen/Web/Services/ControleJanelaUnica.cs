/*
 * Lets one browser-window identifier hold the session at a time within this process. Adquirir
 * claims or takes over, Renovar and Validar keep the holder alive by refreshing its pulse, and
 * Liberar gives it up, all under one lock.
 */
using System.Diagnostics.CodeAnalysis;

namespace GalsaRen.Web.Services;

/// <summary>
/// Controle em memória: identificador de sessões do navegador anterior não deve
/// sobreviver à substituição do processo.
/// </summary>
public sealed class ControleJanelaUnica
{
    private static readonly TimeSpan Validade = TimeSpan.FromSeconds(12);
    private readonly TimeProvider _tempo;
    private readonly object _sincronizacao = new();
    private string? _identificador;
    private long _ultimoPulso;

    public ControleJanelaUnica(TimeProvider tempo) => _tempo = tempo;

    public bool Adquirir(string? candidato)
    {
        if (!Valido(candidato)) return false;
        lock (_sincronizacao)
        {
            var agora = _tempo.GetTimestamp();
            // Another identifier is refused only while the holder's last pulse is at most 12
            // seconds old. After that, or when the same identifier asks again, the claim passes.
            // Example: if the holder pulsed 13 s ago, a new window takes over.
            if (_identificador is not null && _identificador != candidato &&
                _tempo.GetElapsedTime(_ultimoPulso, agora) <= Validade)
                return false;

            _identificador = candidato;
            _ultimoPulso = agora;
            return true;
        }
    }

    public bool Renovar(string? candidato)
    {
        if (!Valido(candidato)) return false;
        lock (_sincronizacao)
        {
            if (_identificador != candidato) return false;
            _ultimoPulso = _tempo.GetTimestamp();
            return true;
        }
    }

    /// <summary>Valida uma sessão do navegador sem alterar o detentor da janela.</summary>
    public bool Validar(string? candidato)
    {
        if (!Valido(candidato)) return false;
        lock (_sincronizacao)
        {
            if (_identificador != candidato) return false;
            _ultimoPulso = _tempo.GetTimestamp();
            return true;
        }
    }

    public void Liberar(string? candidato)
    {
        if (!Valido(candidato)) return;
        lock (_sincronizacao)
        {
            if (_identificador != candidato) return;
            _identificador = null;
            _ultimoPulso = 0;
        }
    }

    /// <summary>
    /// Accepts 32 to 80 ASCII letters, digits or hyphens, so a 36-character hyphenated GUID passes.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static bool Valido(string? valor) =>
        valor is { Length: >= 32 and <= 80 } &&
        valor.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
