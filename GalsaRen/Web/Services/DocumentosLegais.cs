/*
 * Defines legal document records and two catalogs: one inactive with an empty history, one active
 * that loads six documents when constructed. Files are read once, in the constructor, so text
 * changes need a new instance. The list runs by version, with terms before the privacy policy in
 * each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;

namespace GalsaRen.Web.Services;

public sealed record DocumentoLegal(
    string Id,
    string Titulo,
    string Versao,
    string VersaoMaterial,
    NaturezaAlteracaoLegal Alteracao,
    string Conteudo,
    bool Teste,
    bool Aprovado = false)
{
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes of Conteudo, always 64 characters, computed
    /// again on every access with no caching.
    /// </summary>
    public string Hash => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Conteudo)));
}

public sealed class CatalogoLegalPendente : ICatalogoDocumentosLegais
{
    /// <summary>
    /// Reports no catalog in force, and its history holds no documents.
    /// </summary>
    public bool Ativo => false;
    public IReadOnlyList<DocumentoLegal> Historico => [];
}

public sealed class CatalogoLegalVigente : ICatalogoDocumentosLegais
{
    public CatalogoLegalVigente(IHostEnvironment ambiente)
    {
        string carregar(string nome)
        {
            var oficial = Path.Combine(ambiente.ContentRootPath, "Documentos", nome);
            var usado = Path.Combine(ambiente.ContentRootPath, "DocumentosLegais", nome);
            // Prefers the file under Documentos and falls back to DocumentosLegais without
            // checking that it exists. If neither folder has the file, ReadAllText throws and
            // construction fails.
            return File.ReadAllText(File.Exists(oficial) ? oficial : usado, Encoding.UTF8);
        }
        Historico =
        [
            new DocumentoLegal("TERMOS","Termos de Uso","1.0","1.0",NaturezaAlteracaoLegal.Material,carregar("Termos-de-Uso-GalsaRen-v1.0.txt"),false,true),
            new DocumentoLegal("PRIVACIDADE","Política de Privacidade","1.0","1.0",NaturezaAlteracaoLegal.Material,carregar("Politica-de-Privacidade-GalsaRen-v1.0.txt"),false,true),
            new DocumentoLegal("TERMOS","Termos de Uso","1.1","1.1",NaturezaAlteracaoLegal.Material,carregar("Termos-de-Uso-GalsaRen-v1.1.txt"),false,true),
            new DocumentoLegal("PRIVACIDADE","Política de Privacidade","1.1","1.1",NaturezaAlteracaoLegal.Material,carregar("Politica-de-Privacidade-GalsaRen-v1.1.txt"),false,true),
            new DocumentoLegal("TERMOS","Termos de Uso","1.2","1.2",NaturezaAlteracaoLegal.Material,carregar("Termos-de-Uso-GalsaRen-v1.2.txt"),false,true),
            new DocumentoLegal("PRIVACIDADE","Política de Privacidade","1.2","1.2",NaturezaAlteracaoLegal.Material,carregar("Politica-de-Privacidade-GalsaRen-v1.2.txt"),false,true)
        ];
    }
    public bool Ativo => true;
    public IReadOnlyList<DocumentoLegal> Historico { get; }
}
