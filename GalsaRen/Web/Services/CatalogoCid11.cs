/*
 * ICD-11 catalogue read once from the JSON file shipped in Catalogos/ under the content root. The
 * file's version and the SHA-256 of its bytes identify the installed artefact; search ignores case
 * and accents over code and title.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalsaRen.Web.Services;

public sealed class CatalogoCid11 : ICatalogoCid11
{
    internal const string Arquivo = "cid11-saude-mental.json";
    private readonly IReadOnlyList<ItemCid11> itens;
    /// <summary>
    /// Code and title of each item, normalised once at load for the searches.
    /// </summary>
    private readonly IReadOnlyList<(ItemCid11 Item, string Codigo, string Titulo)> busca;
    private sealed record ArtefatoCid11(string Versao, List<ItemCid11> Itens);

    public CatalogoCid11(IHostEnvironment ambiente)
    {
        var bytes = File.ReadAllBytes(Path.Combine(ambiente.ContentRootPath, "Catalogos", Arquivo));
        var artefato = JsonSerializer.Deserialize<ArtefatoCid11>(bytes, JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Catálogo CID-11 vazio.");
        if (string.IsNullOrWhiteSpace(artefato.Versao) || artefato.Itens.Any(i =>
                string.IsNullOrWhiteSpace(i.Codigo) || string.IsNullOrWhiteSpace(i.Titulo) ||
                i.IdiomaTitulo is not ("pt" or "en") || !i.Uri.StartsWith("http://id.who.int/icd/", StringComparison.Ordinal)))
            throw new InvalidDataException("Catálogo CID-11 inválido.");
        Versao = artefato.Versao;
        HashArtefato = Convert.ToHexString(SHA256.HashData(bytes));
        itens = artefato.Itens;
        busca = itens.Select(i => (i, Normalizar(i.Codigo), Normalizar(i.Titulo))).ToList();
    }

    public string Versao { get; }
    public string HashArtefato { get; }

    public IReadOnlyList<ItemCid11> Pesquisar(string termo, int limite = 40)
    {
        var termoNormalizado = Normalizar(termo);
        if (termoNormalizado.Length == 0 || limite <= 0) return [];
        return busca
            .Where(i => i.Codigo.Contains(termoNormalizado) || i.Titulo.Contains(termoNormalizado))
            .OrderBy(i => !i.Codigo.StartsWith(termoNormalizado))
            .ThenBy(i => i.Item.Codigo, StringComparer.Ordinal)
            .Select(i => i.Item)
            .Take(limite)
            .ToList();
    }

    /// <summary>
    /// The code must match exactly (case aside); when a URI is given it must match too.
    /// </summary>
    public ItemCid11? Obter(string codigo, string? uri) =>
        itens.FirstOrDefault(i => string.Equals(i.Codigo, codigo?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                  (string.IsNullOrWhiteSpace(uri) || string.Equals(i.Uri, uri.Trim(), StringComparison.Ordinal)));

    private static string Normalizar(string? texto)
    {
        var decomposto = (texto ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposto.Length);
        foreach (var c in decomposto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
