/*
 * Holds plan options priced in cents with a version, and feature flags whose
 * GeracaoPixRealHabilitada and AdaptadorHomologado are fixed to false.
 */
using GalsaRen.Contratos.Comercial;

namespace GalsaRen.Web.Services.Comercial;

public sealed record FlagsComercialF104
{
    public bool InterfaceExperimental { get; init; }
    public bool AmbienteFicticio { get; init; }
    public bool GeracaoPixRealHabilitada => false;
    public bool AdaptadorHomologado => false;
}
public sealed record OpcaoPlanoF104(PlanoMensal Plano, string Nome, long UnitarioCentavos, string Versao);
