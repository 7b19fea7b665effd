/*
 * Holds two plain records: an appointment occurrence with its patient and time, and confirmation
 * status counts.
 */
namespace GalsaRen.Contratos;

public sealed record OcorrenciaResumo(int AgendamentoId, int PacienteId, DateTime DataHora);

/// <summary>Recibo respeitoso das confirmações já enviadas para uma ocorrência.</summary>
public sealed record ResumoConfirmacoes(int Confirmados, int Recusados, int Pendentes);
