/*
 * Immutable positional records with value equality and no behavior, used as request and response
 * payloads; several carry a schedule revision number and an optional time zone string.
 */
using System;
using System.Collections.Generic;

namespace GalsaRen.Contratos;

public sealed record AutenticarConfirmacoes(string Cpf, string Chave, string IdDispositivo);

public sealed record SessaoConfirmacoes(string Token, DateTime ExpiraUtc);

public sealed record CursorConfirmacoes(long Cursor);

/// <summary>
/// RevisaoAgenda defaults to 0 and Fuso to null when a caller omits them.
/// </summary>
public sealed record PedidoConfirmacoesOficiais(
	IReadOnlyList<OcorrenciaConfirmacao> Ocorrencias,
	bool ConsentimentoAtestado,
	long RevisaoAgenda = 0,
	string? Fuso = null);

public sealed record EstadoAgendaConfirmacoes(
	long Revisao,
	bool Bloqueada,
	Guid? Operacao = null,
	string? Fuso = null,
	DateTimeOffset? AgoraUtc = null);

/// <summary>
/// Operacao is the only field both two-step change messages carry.
/// </summary>
public sealed record PrepararAlteracaoAgenda(Guid Operacao, IReadOnlyList<int> Agendamentos);
public sealed record ConcluirAlteracaoAgenda(Guid Operacao);

public sealed record SnapshotResumoOficial(
	DateOnly Data,
	IReadOnlyList<OcorrenciaResumo> Ocorrencias,
	long RevisaoAgenda,
	string? Fuso = null);
