/*
 * Catalogue entry describing one diagnosis item and its place in the hierarchy.
 */
namespace GalsaRen.Web.Services;

public sealed record ItemCid11(
    string Codigo,
    string Titulo,
    string IdiomaTitulo,
    string Uri,
    string UriPai,
    string Classe,
    int Profundidade,
    string Capitulo,
    string Caminho = "");
