/*
 * Request for a monthly purchase; quantity defaults to one, purpose to renewal.
 */
namespace GalsaRen.Contratos.Comercial;
public sealed record PedidoCompraMensal(string? Plano = null, int Quantidade = 1,
    FinalidadeCompra Finalidade = FinalidadeCompra.Renovacao);
