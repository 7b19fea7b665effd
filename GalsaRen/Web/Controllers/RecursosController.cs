/*
 * Shows a signed-in user the official manual and the current legal documents, reading everything
 * from the Documentos folder under the content root. The manual is opened on the host's desktop
 * when the request comes from the same Windows machine, and is otherwise streamed as a PDF. For
 * each legal document the action reads its text and metadata, hashes the text, and reports the
 * first acceptance that matches, checking the app's history, then an installer record in the
 * current user's registry, and otherwise none. Nothing is written back.
 */
#nullable enable
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// One row of the legal page; Versao, Hash and Conteudo come from the stored acceptance when one
/// exists, otherwise from the file on disk.
/// </summary>
public sealed record DocumentoJuridicoConsulta(
    string Id,
    string Titulo,
    string Versao,
    string Hash,
    string Conteudo,
    DateTime? AceitoUtc,
    string SituacaoAceite,
    bool IntegridadeConfirmada);

/// <summary>
/// VersaoLegada and AceiteLegadoUtc are copied unchanged from the user's own Termos columns,
/// alongside the per-document rows.
/// </summary>
public sealed record ConsultaJuridicaViewModel(
    IReadOnlyList<DocumentoJuridicoConsulta> Documentos,
    string? VersaoLegada,
    DateTime? AceiteLegadoUtc,
    string? Observacao);

[Authorize]
public sealed class RecursosController : Controller
{
    private readonly AppDbContext db;
    private readonly ControleDocumentosLegais controle;
    private readonly IWebHostEnvironment ambiente;

    public RecursosController(
        AppDbContext db,
        ControleDocumentosLegais controle,
        IWebHostEnvironment ambiente)
    {
        this.db = db;
        this.controle = controle;
        this.ambiente = ambiente;
    }

    /// <summary>
    /// Read again on every use; a missing or non-integer NameIdentifier claim throws instead of
    /// yielding a default id.
    /// </summary>
    private int UsuarioId => int.TryParse(
        User.FindFirstValue(ClaimTypes.NameIdentifier),
        out var id)
        ? id
        : throw new UnauthorizedAccessException();

    /// <summary>
    /// Disables caching so each request checks the file again and picks the local or streamed path
    /// anew.
    /// </summary>
    [HttpGet]
    [ResponseCache(
        Location = ResponseCacheLocation.None,
        NoStore = true)]
    public IActionResult Manual()
    {
        var manual = CaminhoDocumento("Manual-Oficial-GalsaRen-1.0.0.pdf");

        if (!System.IO.File.Exists(manual))
            return NotFound("Manual oficial indisponível nesta instalação.");

        // A null RemoteIpAddress counts as remote, so such requests always get the streamed file.
        bool acessoLocal =
            HttpContext.Connection.RemoteIpAddress is not null &&
            IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress);

        if (OperatingSystem.IsWindows() && acessoLocal)
        {
            try
            {
                // Launches the PDF's associated viewer on the server, which is the user's machine
                // only because the connection is loopback.
                Process.Start(new ProcessStartInfo(manual)
                {
                    UseShellExecute = true
                })?.Dispose();

                // The view receives just the file name, not the full server path.
                return View(
                    "Manual",
                    Path.GetFileName(manual));
            }
            catch (Exception exc)
                when (
                    exc is InvalidOperationException ||
                    exc is System.ComponentModel.Win32Exception)
            {
            }
        }

        // Reached when remote, not on Windows, or when launching failed with one of the two caught
        // exception types; range support lets viewers request parts of the file.
        return PhysicalFile(
            manual,
            "application/pdf",
            enableRangeProcessing: true);
    }

    [HttpGet]
    [ResponseCache(
        Location = ResponseCacheLocation.None,
        NoStore = true)]
    public async Task<IActionResult> DocumentosLegais()
    {
        // SingleAsync throws if no account row matches the id.
        var usuario = await db.UsuariosAcesso
            .AsNoTracking()
            .SingleAsync(x => x.Id == UsuarioId);

        var historico = await controle.HistoricoAsync(UsuarioId);
        var instalacao = LerAceiteInstalacao();

        var documentos = new List<DocumentoJuridicoConsulta>();

        foreach (var (id, titulo, arquivo, metadata) in ArquivosJuridicos())
        {
            var conteudo = await System.IO.File.ReadAllTextAsync(
                CaminhoDocumento(arquivo));

            // GetProperty throws when "versao" is absent; a JSON null value falls back to "não
            // informada".
            using var json = System.Text.Json.JsonDocument.Parse(
                await System.IO.File.ReadAllTextAsync(
                    CaminhoDocumento(metadata)));

            string versao = json.RootElement
                .GetProperty("versao")
                .GetString()
                ?? "não informada";

            string hashArquivo =
                ControleDocumentosLegais.Hash(conteudo);

            // Only an entry for the exact version in the metadata counts; with several, the last
            // one in the order HistoricoAsync returns wins.
            var aceiteBanco = historico.LastOrDefault(x =>
                x.Documento == id &&
                x.Versao == versao);

            // Installer evidence counts only if both its version and its hash match the file as it
            // is now, so an edited file loses it.
            bool aceiteInstalacao =
                instalacao is not null &&
                instalacao.Value.Versao(id) == versao &&
                instalacao.Value.Hash(id) == hashArquivo;

            // App history takes precedence over the installer record, which takes precedence over
            // showing no acceptance.
            if (aceiteBanco is not null)
            {
                // Shows what was accepted then, not the current file, and lets controle decide
                // whether that record is intact.
                documentos.Add(new DocumentoJuridicoConsulta(
                    id,
                    titulo,
                    aceiteBanco.Versao,
                    aceiteBanco.HashConteudo,
                    aceiteBanco.Conteudo,
                    aceiteBanco.AceitoUtc,
                    "Aceite registrado no aplicativo",
                    controle.IntegridadeValida(aceiteBanco)));

                continue;
            }

            if (aceiteInstalacao)
            {
                // The installer record holds no text, so the current file is shown; integrity is
                // true because its hash just matched.
                documentos.Add(new DocumentoJuridicoConsulta(
                    id,
                    titulo,
                    versao,
                    hashArquivo,
                    conteudo,
                    instalacao!.Value.AceitoUtc,
                    "Aceite registrado durante a instalação",
                    IntegridadeConfirmada: true));

                continue;
            }

            // Não cria aceite retroativo. Apenas consulta documento oficial.
            documentos.Add(new DocumentoJuridicoConsulta(
                id,
                titulo,
                versao,
                hashArquivo,
                conteudo,
                null,
                "Documento oficial disponível para consulta; não há aceite desta versão registrado nesta instalação",
                IntegridadeConfirmada: true));
        }

        return View(
            "DocumentosLegais",
            new ConsultaJuridicaViewModel(
                documentos,
                usuario.TermosVersaoAceita,
                usuario.TermosAceitosEm,
                "A consulta não cria, substitui ou atualiza aceites. O registro legado de Termos não comprova aceite da Política de Privacidade."));
    }

    private string CaminhoDocumento(string nome)
        => Path.Combine(
            ambiente.ContentRootPath,
            "Documentos",
            nome);

    private static (
        string Id,
        string Titulo,
        string Arquivo,
        string Metadata)[] ArquivosJuridicos()
        => new[]
        {
            (
                "TERMOS",
                "Termos de Uso",
                "Termos-de-Uso-GalsaRen-v1.2.txt",
                "Termos-de-Uso-GalsaRen-v1.2.metadata.json"),
            (
                "PRIVACIDADE",
                "Política de Privacidade",
                "Politica-de-Privacidade-GalsaRen-v1.2.txt",
                "Politica-de-Privacidade-GalsaRen-v1.2.metadata.json")
        };

    private readonly record struct AceiteInstalacao(
        string TermosVersao,
        string TermosHash,
        string PrivacidadeVersao,
        string PrivacidadeHash,
        DateTime AceitoUtc)
    {
        /// <summary>
        /// Any id other than "TERMOS" reads the privacy fields.
        /// </summary>
        public string Versao(string id)
            => id == "TERMOS"
                ? TermosVersao
                : PrivacidadeVersao;

        public string Hash(string id)
            => id == "TERMOS"
                ? TermosHash
                : PrivacidadeHash;
    }

    private static AceiteInstalacao? LerAceiteInstalacao()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        using var raiz = Registry.CurrentUser.OpenSubKey(
            @"Software\GalsaRen\AceitesInstalacao");

        if (raiz is null)
            return null;

        // Ordinal descending order means, for example, subkey "2" is tried before "10".
        foreach (var nome in raiz.GetSubKeyNames()
            .OrderByDescending(x => x, StringComparer.Ordinal))
        {
            using var chave = raiz.OpenSubKey(nome);

            // Subkeys without the expected Evidencia marker are skipped rather than failing the
            // lookup.
            if (chave?.GetValue("Evidencia") as string !=
                "CHECKBOX_EXPLICITO_INSTALADOR_V1")
            {
                continue;
            }

            // RoundtripKind keeps the offset or kind in the text, so ToUniversalTime below
            // converts correctly; unparsable dates skip the subkey.
            if (!DateTime.TryParse(
                chave.GetValue("AceitoUtc") as string,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var aceito))
            {
                continue;
            }

            // The first qualifying subkey is returned; missing values become empty strings.
            return new AceiteInstalacao(
                chave.GetValue("TermosVersao") as string ?? "",
                chave.GetValue("TermosSha256") as string ?? "",
                chave.GetValue("PrivacidadeVersao") as string ?? "",
                chave.GetValue("PrivacidadeSha256") as string ?? "",
                aceito.ToUniversalTime());
        }

        return null;
    }
}
