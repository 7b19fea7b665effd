/*
 * Immutable record pairing a Guid identifier with a message string.
 */
using System;

namespace GalsaRen.Experimental.F14;

/// <summary>
/// Equality and hashing compare both Id and Mensagem by value.
/// </summary>
internal sealed record SolicitacaoRecuperacao(Guid Id, string Mensagem);
