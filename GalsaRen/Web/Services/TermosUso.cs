/*
 * Holds the terms version that the acceptance controller compares and saves, plus the kinds of
 * legal change.
 */
namespace GalsaRen.Web.Services;

public enum NaturezaAlteracaoLegal
{
    Material,
    Editorial
}

public static class TermosUso
{
    public const string VersaoAtual = "2026-09-v1";
}
