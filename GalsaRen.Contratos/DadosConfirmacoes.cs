/*
 * Immutable records carry confirmation data between layers: a request bundles appointment
 * occurrences, confirmations come back as snapshots with state, and batch, quota and invalidation
 * records report counts.
 */
namespace GalsaRen.Contratos;

public sealed record ResultadoInvalidacaoAgenda(int Invalidadas, int Irreversiveis);

public sealed record OcorrenciaConfirmacao(int AgendamentoId, int PacienteId, DateTime DataHora, string Telefone);

public sealed record PedidoConfirmacoes(IReadOnlyList<OcorrenciaConfirmacao> Ocorrencias);

public sealed record ConfirmacaoSessaoDto(Guid Id, int AgendamentoId, int PacienteId, DateTime DataHora, EstadoConfirmacao Estado, string? MensagemId, string? Falha);

/// <summary>
/// Reservadas defaults to zero, so callers may leave it out.
/// </summary>
public sealed record FranquiaConfirmacoesDto(PlanoConfirmacoes Plano, string PagamentoId, int Limite, int Utilizadas, int Disponiveis, int Reservadas = 0);

public sealed record ResultadoLoteConfirmacoes(int Criadas, int Duplicadas, int SemFranquia);

/// <summary>
/// Each change entry pairs a full snapshot with a long sequence number.
/// </summary>
public sealed record AlteracaoConfirmacaoDto(long Sequencia, ConfirmacaoSessaoDto Confirmacao);
