/*
 * Contract returning an AutenticarConfirmacoes or null, plus simulated transport outcomes,
 * including uncertain ones.
 */
using GalsaRen.Contratos;

namespace GalsaRen.Web.Services.Confirmacoes;
public interface IIdentidadeConfirmacoesCliente
{
    Task<AutenticarConfirmacoes?> ObterAsync(CancellationToken t);
}

public enum ResultadoTransporteSimulado { Confirmado, Falha, IncertoAposEnvio, IncertoSemEnvio }
