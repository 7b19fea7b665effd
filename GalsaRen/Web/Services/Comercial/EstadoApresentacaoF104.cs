/*
 * States a subscription presentation can be in, from preview through expiry or error.
 */
namespace GalsaRen.Web.Services.Comercial;

public enum EstadoApresentacaoF104 { Previa, PendentePagamento, EmConciliacao, AplicadaSimulacao, Revisao, Expirada, Erro }
