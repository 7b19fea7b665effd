/*
 * Immutable records for the legal-acceptance screen: each document with its form token and pending
 * flag, plus optional Retorno and Erro values.
 */
using GalsaRen.Web.Services;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// Um documento na tela de aceite, com o token do formulário e a marcação de
/// pendência.
/// </summary>
public sealed record FichaAceiteLegal(DocumentoLegal Documento, string Token, bool Pendente);

public sealed record TelaAceitesLegais(
    IReadOnlyList<FichaAceiteLegal> Documentos,
    string? Retorno,
    string? Erro);
