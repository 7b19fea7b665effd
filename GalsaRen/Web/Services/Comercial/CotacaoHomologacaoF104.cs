/*
 * Records read from the local server's quote and Pix-creation JSON responses; totals are in cents.
 */
using System;

namespace GalsaRen.Web.Services.Comercial;

public sealed record CotacaoHomologacaoF104(Guid Id, string Plano, int Quantidade, long TotalCentavos, DateTimeOffset ValidaAteUtc);

public sealed record CriacaoPixHomologacaoF104(string Estado, string Codigo, string Ordem);
