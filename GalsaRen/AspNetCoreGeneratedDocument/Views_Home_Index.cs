/*
 * Renders the practice's start page on each request. It first loads the session count, the active
 * and inactive patient counts, the stored licence, the last manual backup and the runtime paths.
 * It then writes the markup top to bottom, and each optional block is guarded by a condition
 * computed from that data. The database context, licence service, backup service and host
 * environment are the only data sources, and every query is awaited before the next starts. A
 * licence with a blank holder name is revalidated and reloaded before any block that shows it is
 * written.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Home_Index), @"mvc.1.0.view", @"/Views/Home/Index.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.EntityFrameworkCore;
#nullable restore
#line 1 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/_ViewImports.cshtml"
using GalsaRen.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
using GalsaRen.Web.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Home/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Home_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Static controller and action pairs for the two first-steps links: attributes 0 and 1
        /// target Criar on Pacientes, and attributes 2 and 3 target Index on Calendario. Being
        /// static and read-only, each instance is shared by every render of this page.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Pacientes", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Criar", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Calendario", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag helper being rendered. Each Begin replaces it and the
        /// matching End restores the enclosing one, so Begin and End calls must stay paired and in
        /// order.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager lazily on first use and wires it to the page's start and end
        /// writing-scope methods, so a tag helper's child content is captured instead of going
        /// straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// One anchor helper field serves both links, and CreateTagHelper makes a fresh instance
        /// before each link, so settings from the first link never carry into the second.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Every value the page needs is loaded and derived before the first write, then markup is
        /// written strictly in page order. Each await completes before the next query starts, which
        /// the single shared database context requires.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 4 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
  
    ViewData["Title"] = "Eu, Psi";
    // Each clinical record entry counts as one session; an empty table gives 0, which is written
    // as-is.
    var quantidadeSessoes = await Banco.EvolucoesProntuario.CountAsync();
    var quantidadePacientesAtivos = await Banco.Pacientes.CountAsync(p => p.Ativo);
    var quantidadePacientesInativos = await Banco.Pacientes.CountAsync(p => !p.Ativo);
    // The total is the sum of the two filtered counts rather than a third query, since Ativo is
    // either true or false; for example, 3 in treatment and 2 discharged give 5.
    var quantidadePacientes = quantidadePacientesAtivos + quantidadePacientesInativos;
    // Uses the entry assembly's file location and falls back to the app's base directory when no
    // entry assembly is available.
    var caminhoPrograma = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory;
    var pastaAplicacao = Ambiente.ContentRootPath;
    // The installation folder is the parent of the content root, so /opt/app/web gives /opt/app.
    // When the content root has no parent, such as a drive root, the content root itself is shown.
    var pastaInstalacao = Directory.GetParent(pastaAplicacao)?.FullName ?? pastaAplicacao;
    var origemBanco = Banco.Database.GetDbConnection().DataSource;
    // In-memory and "file:" URI data sources are shown exactly as configured, because resolving
    // them as paths would give a misleading location. Any other value is resolved against the
    // content root: a relative "clinica.db" under /opt/app/web becomes /opt/app/web/clinica.db,
    // and an absolute path stays unchanged.
    var caminhoBanco = origemBanco == ":memory:" || origemBanco.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
        ? origemBanco
        : System.IO.Path.GetFullPath(origemBanco, Ambiente.ContentRootPath);
    // The licence is read here and may be null when none is stored. Every later use guards against
    // null, the trial banner through null-conditional access.
    var licencaInicial = await ServicoLicencas.ObterAsync();
    // May be null when no manual backup exists; the reminder banner writes its own message for
    // that case.
    var ultimoBackup = ServicoBackup.UltimoManual;
    // Keeps only the ASCII digits of the holder's document so the lookup below compares digits
    // only; for example, "111.222.333-44" becomes "11122233344". Without a licence the result is
    // empty.
    var documentoTitular = licencaInicial == null
        ? string.Empty
        : new string(licencaInicial.CpfCnpj.Where(char.IsAsciiDigit).ToArray());
    // Skips the query entirely when there is no document. Otherwise it reads only the name of the
    // first psychologist whose document equals the digit string exactly, and no match yields null.
    // AsNoTracking keeps the read out of the context's change tracker.
    var nomePsicologo = string.IsNullOrEmpty(documentoTitular)
        ? null
        : await Banco.Psicologos.AsNoTracking()
            .Where(p => p.Documento == documentoTitular)
            .Select(p => p.Nome)
            .FirstOrDefaultAsync();
    // Sincroniza o nome caso a licença tenha sido ativada sem ele.
    if (licencaInicial != null && string.IsNullOrWhiteSpace(licencaInicial.NomeTitular))
    {
        // Revalidates with the stored document and key, then reloads the licence so the holder
        // card below sees any name the server filled in. This repeats on every visit while the
        // name stays blank, and the psychologist lookup above has already used the document from
        // the first read.
        await ServicoLicencas.ValidarNoServidorAsync(licencaInicial.CpfCnpj, licencaInicial.Chave);
        licencaInicial = await ServicoLicencas.ObterAsync();
    }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<div class=""tela-inicial"">
    <main class=""marca-psi"" aria-label=""Plataforma Eu, Psi"">
        <div class=""letra-psi"" aria-hidden=""true"">Ψ</div>

        <h1>Plataforma - Eu, Psi</h1>

");
#nullable restore
#line 50 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
         // The backup reminder appears only when the query string carries novaSessao with exactly
         // the value true; any other value, or a missing key, skips it.
         if (Context.Request.Query["novaSessao"] == "true")
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <p role=\"status\" class=\"aviso-backup-login\">");
#nullable restore
#line 52 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                     // The backup's UTC timestamp is converted to the
                                                     // server's local time and formatted as
                                                     // day/month/year hour:minute; with no manual backup
                                                     // a fixed notice is written instead.
                                                     Write(ultimoBackup != null
                ? $"Último backup realizado em {ultimoBackup.CriadoEmUtc.ToLocalTime():dd/MM/yyyy HH:mm}."
                : "Nenhum backup manual foi realizado.");

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n");
#nullable restore
#line 54 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            // The counters are written straight from the counts computed above, in the order
            // total, in treatment, discharged.
            WriteLiteral("\r\n        <div class=\"contadores\">\r\n            Controla <strong>");
#nullable restore
#line 57 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                        Write(quantidadeSessoes);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> sessões de\r\n            <strong>");
#nullable restore
#line 58 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
              Write(quantidadePacientes);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> pacientes\r\n            (<strong>");
#nullable restore
#line 59 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                Write(quantidadePacientesAtivos);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> Em Tratamento e\r\n            <strong>");
#nullable restore
#line 60 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
              Write(quantidadePacientesInativos);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> Em Alta).\r\n        </div>\r\n");
#nullable restore
#line 62 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
         // The trial banner needs the type to equal "TESTE" exactly, case included, plus an end
         // date. An end date of day 10 with today on day 7 gives 3, and an end date already past
         // is clamped to 0 by Math.Max.
         if (licencaInicial?.Tipo == "TESTE" && licencaInicial.ValidoAte.HasValue)
        {
            // Dias ATÉ a data, sem incluir o próprio hoje.
            var diasRestantes = Math.Max(0, (licencaInicial.ValidoAte.Value.Date - DateTime.Today).Days);

#line default
#line hidden
#nullable disable
            WriteLiteral("            <p role=\"status\">Seu período gratuito: <strong>");
#nullable restore
#line 65 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                 Write(diasRestantes);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 65 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                           // Only exactly 1 takes the singular wording; 0 and
                                                           // larger values use the plural.
                                                           Write(diasRestantes == 1 ? "dia restante" : "dias restantes");

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>.</p>\n");
#nullable restore
#line 66 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 67 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
         // The welcome section appears only when there are no patients at all, active or not, so
         // it stays until the first patient is saved.
         if (quantidadePacientes == 0)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <section aria-label=\"Primeiros passos\" style=\"margin:1rem auto;padding:1rem;border:1px solid #f1e6e9;border-radius:8px;max-width:36rem\">\n                <h2 style=\"font-size:1.1rem;color:#9f5062\">Bem-vindo ao Eu, Psi!</h2>\r\n                <p>Comece cadastrando seu primeiro paciente. Depois, abra a agenda e clique em um horário para agendar ou marcar X quando não puder atender.</p>\n                ");
            // Opens a tag helper scope for the first link. The lambda is its child content, the
            // link text, and runs only if the output needs it.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ced8a2e7fda8b3b746e583da22eac032c213c355139fbbbe81072d44b6d9027b10724", async() => {
                WriteLiteral("Cadastrar primeiro paciente");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // The helper receives controller and action from the shared static attributes, which
            // are also recorded on the context. RunAsync then lets AnchorTagHelper build the
            // link's href from them through routing.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When the helper left the content untouched, the captured child content is rendered,
            // so the link text appears inside the anchor.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End closes this scope and returns the enclosing context, so the next link starts
            // from the same state as this one did.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                <span aria-hidden=\"true\"> · </span>\n                ");
            // The second link repeats the same steps with the Calendario and Index pair; its
            // identifier string differs from the first link's.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ced8a2e7fda8b3b746e583da22eac032c213c355139fbbbe81072d44b6d9027b12200", async() => {
                WriteLiteral("Organizar minha agenda");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n            </section>\n");
#nullable restore
#line 85 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            // The summary shows only the file-name part of the database location; an in-memory
            // source shows the whole ":memory:" text because it has no directory part.
            WriteLiteral("        <details class=\"informacoes-ambiente\">\r\n            <summary>Informações da instalação <span>");
#nullable restore
#line 87 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                               Write(System.IO.Path.GetFileName(caminhoBanco));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></summary>\r\n");
#nullable restore
#line 88 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
             // The licence card is skipped entirely when no licence is stored.
             if (licencaInicial != null)
            {
                // Digits are taken again from the licence as it stands now, since revalidation may
                // have replaced the record read at the start.
                var digitos = new string(licencaInicial.CpfCnpj.Where(char.IsAsciiDigit).ToArray());
                // Formats the holder document by digit count: 11 digits "11122233344" become
                // "111.222.333-44", 14 digits "11222333444455" become "11.222.333/4444-55", and
                // any other length falls back to the stored text, punctuation included.
                var documentoFormatado = digitos.Length switch
                {
                    11 => $"{digitos[..3]}.{digitos.Substring(3, 3)}.{digitos.Substring(6, 3)}-{digitos[9..]}",
                    14 => $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/{digitos.Substring(8, 4)}-{digitos[12..]}",
                    _ => licencaInicial.CpfCnpj
                };
                // Preferimos o nome do cadastro do psicólogo, depois o nome carimbado na licença
                // e, como fallback final, o login do usuário.
                var usuario = !string.IsNullOrWhiteSpace(nomePsicologo)
                    ? nomePsicologo
                    : (string.IsNullOrWhiteSpace(licencaInicial.NomeTitular)
                        ? User.Identity?.Name
                        : licencaInicial.NomeTitular);
                // Dated licences use the same clamp to 0. A licence without an end date gets 0,
                // but that value is never written, because the countdown below requires a date.
                var diasRestantesLicenca = (int)(licencaInicial.ValidoAte == null
                    ? 0
                    // Mesmo cálculo do banner de teste: dias ATÉ a data, sem incluir o próprio hoje.
                    : Math.Max(0, (licencaInicial.ValidoAte.Value.Date - DateTime.Today).Days));
                // Matching uses the upper-cased type, so "mensal" and "MENSAL" get the same label,
                // and an unknown type is shown as stored. The trial banner above compares without
                // case folding.
                var tipoFormatado = licencaInicial.Tipo.ToUpperInvariant() switch
                {
                    "TESTE" => "Período de teste",
                    "MENSAL" => "Plano mensal · renovação via Pix",
                    "PERMANENTE" => "Licença permanente",
                    _ => licencaInicial.Tipo
                };
                
#line default
#line hidden
#nullable disable
                WriteLiteral("            <div class=\"identidade-licenca\" aria-label=\"Dados da licença\">\r\n                <div class=\"titular-licenca\">\r\n                    <span class=\"rotulo-licenca\">Usuário</span>\r\n                    <strong class=\"nome-titular\">");
#nullable restore
#line 123 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                           // Falls back in order to the psychologist name, the
                                           // licence holder name and then the signed-in user's
                                           // name; when that last one is also null, nothing is
                                           // written inside the element.
                                           Write(usuario);

#line default
#line hidden
#nullable disable
                WriteLiteral("</strong>\r\n                    <span class=\"documento-titular\">");
#nullable restore
#line 124 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                               Write(documentoFormatado);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n                </div>\r\n                <div class=\"validade-licenca\">\r\n                    <span class=\"modalidade-licenca\">");
#nullable restore
#line 127 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                Write(tipoFormatado);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n                    <span class=\"data-validade\">Validade <strong>");
#nullable restore
#line 128 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                                           // Dated licences show the date with a two-digit
                                                                           // year; licences without an end date show "Sem
                                                                           // vencimento" and skip the countdown.
                                                                           Write(licencaInicial.ValidoAte?.ToString("dd/MM/yy") ?? "Sem vencimento");

#line default
#line hidden
#nullable disable
                WriteLiteral("</strong></span>\r\n");
#nullable restore
#line 129 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                     if (licencaInicial.ValidoAte != null)
                    {

#line default
#line hidden
#nullable disable
                WriteLiteral("                        <span class=\"prazo-renovacao\">");
#nullable restore
#line 131 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                                 // Only exactly 1 uses the singular; an expired
                                                 // licence shows "Faltam 0 dias".
                                                 Write(diasRestantesLicenca == 1 ? "Falta 1 dia" : $"Faltam {diasRestantesLicenca} dias");

#line default
#line hidden
#nullable disable
                WriteLiteral(" para renovação</span>\r\n");
#nullable restore
#line 132 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                </div>\r\n            </div>\r\n");
#nullable restore
#line 135 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"versao-executavel\" aria-label=\"Versão do executável em execução\">\r\n            <strong>Versão ");
#nullable restore
#line 137 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                     // Version number, build and generation stamp are written exactly as
                     // VersaoExecutavel provides them, and the fixed note that follows labels them
                     // as Brasília time.
                     Write(VersaoExecutavel.Numero);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n            <span>Compilação: ");
#nullable restore
#line 138 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                            Write(VersaoExecutavel.Compilacao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n            <span>Executável gerado: ");
#nullable restore
#line 139 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                Write(VersaoExecutavel.Geracao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n            <small>Horário de Brasília</small>\r\n        </div>\r\n            <dl>\r\n                <div><dt>Sistema instalado em</dt><dd>");
#nullable restore
#line 142 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                               // Paths are printed in full as computed before the
                                               // first write: install folder, content root, running
                                               // file and database location.
                                               Write(pastaInstalacao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd></div>\r\n                <div><dt>Aplicação ativa em</dt><dd>");
#nullable restore
#line 143 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                               Write(pastaAplicacao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd></div>\r\n                <div><dt>Arquivo em execução</dt><dd>");
#nullable restore
#line 144 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                               Write(caminhoPrograma);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd></div>\r\n                <div><dt>Banco em uso</dt><dd>");
#nullable restore
#line 145 "/Users/usuario/Eu, Psi/EuPsiusoreal.Web/Views/Home/Index.cshtml"
                                      Write(caminhoBanco);

#line default
#line hidden
#nullable disable
            // The rest of the page is fixed markup: footer, clock placeholder, stylesheet and
            // clock script. The stylesheet runs on across the next several writes as one
            // continuous text, so words split between them, such as the animation property here,
            // must stay joined when editing.
            WriteLiteral("</dd></div>\r\n            </dl>\r\n        </details>\r\n    </main>\r\n</div>\r\n\r\n<div class=\"rodape-inicial\">© 2026 - Eu, Psi</div>\r\n\r\n<div id=\"relogio\" class=\"relogio\" aria-label=\"Data e hora atual\"></div>\r\n\r\n<style>\r\n    html,\r\n    body {\r\n        width: 100%;\r\n        max-width: 100%;\r\n        margin: 0;\r\n        overflow-x: hidden;\r\n    }\r\n\r\n    *,\r\n    *::before,\r\n    *::after {\r\n        box-sizing: border-box;\r\n    }\r\n\r\n    .tela-inicial {\r\n        min-height: 72vh;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        max-width: 100%;\r\n        text-align: center;\r\n    }\r\n\r\n    .marca-psi {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        gap: 1rem;\r\n        max-width: 100%;\r\n    }\r\n\r\n    .letra-psi {\r\n        max-width: 100%;\r\n        font-family: Georgia, \"Times New Roman\", serif;\r\n        font-size: clamp(13rem, 29vw, 23rem);\r\n        font-weight: 400;\r\n        line-height: .72;\r\n        color: #111111;\r\n        anima");
            WriteLiteral("tion: trocar-cor 7s ease-in-out infinite;\r\n        user-select: none;\r\n    }\r\n\r\n    .marca-psi h1 {\r\n        max-width: 100%;\r\n        margin: 0;\r\n        color: #111111;\r\n        font-family: Georgia, \"Times New Roman\", serif;\r\n        font-size: clamp(1.35rem, 3vw, 2.1rem);\r\n        font-weight: 400;\r\n        letter-spacing: .05em;\r\n        animation: trocar-cor 7s ease-in-out infinite;\r\n    }\r\n\r\n    .contadores {\r\n        max-width: min(92vw, 38rem);\r\n        color: #555158;\r\n        font-family: \"Segoe UI\", Arial, sans-serif;\r\n        font-size: clamp(.82rem, 1.7vw, 1rem);\r\n        letter-spacing: .02em;\r\n    }\r\n\r\n    .contadores strong {\r\n        color: #651426;\r\n        font-weight: 700;\r\n    }\r\n\r\n    .identidade-licenca {\r\n        width: min(92vw, 42rem);\r\n        display: grid;\r\n        grid-template-columns: minmax(0, 1fr) minmax(0, 1fr);\r\n        gap: 1.25rem;\r\n        padding: 1.1rem 1.3rem;\r\n        text-align: left;\r\n        color: #555158;\r\n        border: 1px solid #eadce2;\r\n        border-radi");
            WriteLiteral("us: .75rem;\r\n        background: #fffafd;\r\n        font: .85rem/1.5 \"Segoe UI\", Arial, sans-serif;\r\n        overflow-wrap: anywhere;\r\n    }\r\n\r\n    .titular-licenca, .validade-licenca { display: flex; flex-direction: column; align-items: flex-start; gap: .2rem; }\r\n    .validade-licenca { border-left: 1px solid #eadce2; padding-left: 1.25rem; }\r\n    .rotulo-licenca { color: #77727a; font-size: .7rem; letter-spacing: .08em; text-transform: uppercase; }\r\n    .nome-titular { color: #651426; font-family: Georgia, \"Times New Roman\", serif; font-size: 1.3rem; font-weight: 400; }\r\n    .documento-titular { color: #706a73; font-variant-numeric: tabular-nums; }\r\n    .modalidade-licenca { padding: .15rem .55rem; border-radius: 1rem; background: #f3e7ec; color: #7b182b; font-size: .72rem; font-weight: 600; }\r\n    .data-validade { margin-top: .25rem; }\r\n    .data-validade strong { color: #651426; margin-left: .3rem; font-variant-numeric: tabular-nums; }\r\n    .prazo-renovacao { color: #706a73; font-size: .75rem; }\r\n\r\n    .ve");
            WriteLiteral("rsao-executavel { display: flex; flex-wrap: wrap; justify-content: center; gap: .3rem 1rem; width: min(92vw, 42rem); color: #706a73; font: .75rem/1.5 \"Segoe UI\", Arial, sans-serif; }\r\n    .versao-executavel strong { color: #651426; }\r\n    .versao-executavel small { width: 100%; font-size: .68rem; }\r\n\r\n    .informacoes-ambiente {\r\n        width: min(92vw, 42rem);\r\n        padding: .7rem 1rem;\r\n        border: 1px solid #e5e0e4;\r\n        border-radius: .45rem;\r\n        background: #ffffffd9;\r\n        color: #625a62;\r\n        font: .72rem/1.4 \"Segoe UI\", Arial, sans-serif;\r\n        text-align: left;\r\n        overflow-wrap: anywhere;\r\n    }\r\n\r\n    .informacoes-ambiente summary { cursor: pointer; color: #625a62; font-size: .78rem; }\r\n    .informacoes-ambiente .identidade-licenca { width: 100%; margin-top: .8rem; }\r\n    .informacoes-ambiente .versao-executavel { width: 100%; margin-top: .8rem; justify-content: flex-start; }\r\n    .informacoes-ambiente summary span { float: right; color: #77727a; font-size: .72rem; }");
            WriteLiteral("\r\n    .informacoes-ambiente dl { margin: .8rem 0 0; }\r\n    .informacoes-ambiente dl div { padding: .55rem 0; border-top: 1px solid #eee8ed; }\r\n    .informacoes-ambiente dt { color: #706a73; font-size: .7rem; margin-bottom: .2rem; }\r\n    .informacoes-ambiente dd { margin: 0; color: #3e343d; font-family: Consolas, monospace; font-size: .72rem; overflow-wrap: anywhere; }\r\n    ");
            WriteLiteral("@media (max-width: 480px) {\r\n        .identidade-licenca { grid-template-columns: 1fr; gap: .8rem; }\r\n        .validade-licenca { border-left: 0; border-top: 1px solid #eadce2; padding: .8rem 0 0; }\r\n    }\r\n\r\n    .rodape-inicial,\r\n    .relogio {\r\n        position: fixed;\r\n        bottom: 1.5rem;\r\n        color: #555158;\r\n        font-family: \"Segoe UI\", Arial, sans-serif;\r\n        font-size: .85rem;\r\n        font-weight: 400;\r\n        letter-spacing: .04em;\r\n        white-space: nowrap;\r\n    }\r\n\r\n    .rodape-inicial {\r\n        left: 1.8rem;\r\n    }\r\n\r\n    .relogio {\r\n        right: 1.8rem;\r\n    }\r\n\r\n    ");
            // Both the symbol and the heading cycle through these colours over seven seconds; the
            // reduced-motion rule that follows turns the animation off for users who ask for less
            // motion.
            WriteLiteral("@keyframes trocar-cor {\r\n        0%, 100% { color: #111111; }\r\n        20% { color: #44444a; }\r\n        40% { color: #c5c5c9; }\r\n        60% { color: #df7379; }\r\n        80% { color: #7b182b; }\r\n    }\r\n\r\n    ");
            WriteLiteral("@media (prefers-reduced-motion: reduce) {\r\n        .letra-psi,\r\n        .marca-psi h1 {\r\n            animation: none;\r\n        }\r\n    }\r\n\r\n    ");
            // The script fills the element with id relogio on load and every second after that. It
            // uses the browser's clock and time zone with pt-BR date and time formats, so the
            // display is independent of the server.
            WriteLiteral("@media (max-width: 600px) {\r\n        .rodape-inicial {\r\n            left: 1rem;\r\n            bottom: 1rem;\r\n        }\r\n\r\n        .relogio {\r\n            right: 1rem;\r\n            bottom: 1rem;\r\n        }\r\n    }\r\n</style>\r\n\r\n<script>\r\n    function atualizarRelogio() {\r\n        const agora = new Date();\r\n\r\n        const data = agora.toLocaleDateString(\"pt-BR\", {\r\n            day: \"2-digit\",\r\n            month: \"2-digit\",\r\n            year: \"numeric\"\r\n        });\r\n\r\n        const hora = agora.toLocaleTimeString(\"pt-BR\", {\r\n            hour: \"2-digit\",\r\n            minute: \"2-digit\",\r\n            second: \"2-digit\"\r\n        });\r\n\r\n        document.getElementById(\"relogio\").textContent = `${data} • ${hora}`;\r\n    }\r\n\r\n    atualizarRelogio();\r\n    setInterval(atualizarRelogio, 1000);\r\n</script>\r\n\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The host environment supplies the content root, which is shown as the application folder
        /// and used as the base for relative database paths.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Hosting.IWebHostEnvironment Ambiente { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Supplies the last manual backup read by the reminder banner, which handles a null value
        /// itself.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public GalsaRen.Web.Services.BackupPortatilService ServicoBackup { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Supplies the stored licence and the server revalidation call; the licence is read at the
        /// start and, when the holder name is blank, again after revalidation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public GalsaRen.Web.Services.LicencaService ServicoLicencas { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// One context serves every query on this page, and the queries are awaited one at a time
        /// because a single Entity Framework Core context does not support concurrent operations.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public GalsaRen.Web.Data.AppDbContext Banco { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// The remaining properties are the standard helpers every page receives through property
        /// injection before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
        #nullable disable
    }
}
#pragma warning restore 1591
