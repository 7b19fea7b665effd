/*
 * Diagnosis-code lookup: search by term with a default limit of 40, or fetch by code.
 */
namespace GalsaRen.Web.Services;
public interface ICatalogoCid11
{
    string Versao { get; }
    string HashArtefato { get; }
    IReadOnlyList<ItemCid11> Pesquisar(string termo, int limite = 40);
    ItemCid11? Obter(string codigo, string? uri);
}
