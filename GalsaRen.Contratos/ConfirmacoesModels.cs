/*
 * Declares confirmation states and the client contract for requesting session confirmations,
 * reading the allowance and syncing changes.
 */

namespace GalsaRen.Contratos;
public enum PlanoConfirmacoes{Essencial=0,Profissional=1,Nenhum=2}
public enum EstadoUnidade{Reservada=0,Consumida=1,Liberada=2}
public enum EstadoConfirmacao{AguardandoEnvio=0,Enviada=1,Confirmada=2,Recusada=3,Falha=4}

/// <summary>
/// SincronizarAsync is paged by a long cursor, while ConsultarAsync returns the whole list at once.
/// </summary>
public interface IConfirmacoesCentral
{
    Task<ResultadoLoteConfirmacoes> SolicitarAsync(PedidoConfirmacoes pedido,CancellationToken token=default);
    Task<FranquiaConfirmacoesDto> FranquiaAsync(CancellationToken token=default);
    Task<IReadOnlyList<ConfirmacaoSessaoDto>> ConsultarAsync(CancellationToken token=default);
    Task<PaginaConfirmacoesDto> SincronizarAsync(long cursor,CancellationToken token=default);
}
