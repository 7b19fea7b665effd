/*
 * Identifies the license and installation, with the time zone defaulting to America/Sao_Paulo.
 */
namespace GalsaRen.Web.Services.Confirmacoes;

public sealed record EscopoConfirmacoes(
    string Licenca, string Instalacao, string FusoHorario = "America/Sao_Paulo",
    string TelefoneProfissional = "");
