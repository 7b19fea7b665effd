/*
 * Serves the session-payment screens: a monthly control page, a PDF of unpaid sessions, and JSON
 * endpoints for a per-patient modal. Every action reads the context's session-payment records.
 * Index and the PDF also count "realized" sessions through a shared query that keeps only records
 * with a chart note, and the PDF embeds a pie chart built as an SVG string. The toggle action
 * flips the paid flag and redirects back to Index on the same month. The settle action only sets
 * the flag to true and answers with the patient summary, rebuilt by the same helper the read
 * endpoint uses.
 */
using System.Globalization;
using System.Text;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GalsaRen.Web.Controllers;

public class RecebimentosController : Controller
{
    /// <summary>
    /// Queries that are not marked AsNoTracking return tracked entities, which is what lets the
    /// write actions persist changes with a plain SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _context;

    public RecebimentosController(AppDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<IActionResult> Index(DateTime? mes, DateTime? mesPizza)
    {
        var mesAtual = DateTime.Today;
        // Normalizes the selected month to its first day, so any day passed in mes selects that
        // whole month; with no mes, the current month is used.
        var mesReferencia = new DateTime(mes?.Year ?? mesAtual.Year, mes?.Month ?? mesAtual.Month, 1);
        var inicioMes = mesReferencia;
        // Exclusive upper bound: the monthly summary filters with >= start and < this value, so a
        // session at any time on the last day of the month still falls inside.
        var fimMes = inicioMes.AddMonths(1);

        // Números corridos calculados antes de qualquer filtro de mês.
        var numerosGerais = await new NumeracaoGeralSessoesService(_context).ObterAsync();

        // Loads every payment record with its patient and no date filter, because the pending and
        // received lists span all months; only the monthly summary is narrowed to the selected
        // month, in memory.
        var recebimentos = await _context.RecebimentosSessoes
            .Include(recebimento => recebimento.Paciente)
            .ToListAsync();

        var hoje = DateTime.Today;
        var inicioMesCorrente = new DateTime(hoje.Year, hoje.Month, 1);
        // The chart window is fixed to today, not to mes: it starts eleven months before the
        // current month's first day, so with the current month it covers twelve months. For
        // example, when today falls in month 5, the window starts at month 6 of the previous year
        // and ends before month 6 of this year.
        var inicioDosUltimos12Meses = inicioMesCorrente.AddMonths(-11);
        var primeiroDiaProximoMes = inicioMesCorrente.AddMonths(1);

        // Unlike the full load above, this keeps only realized sessions and is filtered in the
        // database before ToListAsync.
        var sessoesRealizadasPeriodo = await ConsultarSessoesRealizadas()
            .Where(recebimento => recebimento.DataSessao >= inicioDosUltimos12Meses
                                  && recebimento.DataSessao < primeiroDiaProximoMes)
            .ToListAsync();

        // The pie month defaults to the main selected month; a mesPizza value is normalized to its
        // first day on the next line, so the view always receives a month start.
        var mesReferenciaPizza = mesPizza ?? mesReferencia;
        var inicioMesPizza = new DateTime(mesReferenciaPizza.Year, mesReferenciaPizza.Month, 1);
        var fimMesPizza = inicioMesPizza.AddMonths(1);

        var sessoesRealizadasMesPizza = await ConsultarSessoesRealizadas()
            .Where(recebimento => recebimento.DataSessao >= inicioMesPizza
                                  && recebimento.DataSessao < fimMesPizza)
            .ToListAsync();

        // Produces exactly twelve entries in chronological order; a month with no realized
        // sessions still appears with Quantidade 0 and ValorTotal 0, since Sum over an empty list
        // returns zero.
        var graficoSessoesRealizadas = Enumerable.Range(0, 12)
            .Select(indice => inicioDosUltimos12Meses.AddMonths(indice))
            .Select(mesGrafico =>
            {
                var sessoes = sessoesRealizadasPeriodo
                    .Where(recebimento => recebimento.DataSessao.Year == mesGrafico.Year
                                          && recebimento.DataSessao.Month == mesGrafico.Month)
                    .ToList();

                return new ResumoSessoesRealizadasMes
                {
                    Mes = mesGrafico,
                    Quantidade = sessoes.Count,
                    ValorTotal = sessoes.Sum(recebimento => recebimento.Valor)
                };
            })
            .ToList();

        // Pending records from all dates, ordered by patient name and then date; in-memory
        // ordering places a record whose patient name is null ahead of named ones.
        var pendentes = recebimentos
            .Where(recebimento => !recebimento.Recebido)
            .OrderBy(recebimento => recebimento.Paciente?.Nome)
            .ThenBy(recebimento => recebimento.DataSessao)
            .ToList();

        var recebidos = recebimentos
            .Where(recebimento => recebimento.Recebido)
            .OrderByDescending(recebimento => recebimento.DataSessao)
            .ToList();

        // Per-patient totals for the selected month only, split by the paid flag, so a patient
        // with only pending sessions gets TotalRecebido 0. Records without a loaded patient fall
        // under the literal fallback name but keep their own PacienteId in the key.
        var resumoMensal = recebimentos
            .Where(recebimento => recebimento.DataSessao >= inicioMes && recebimento.DataSessao < fimMes)
            .GroupBy(recebimento => new
            {
                recebimento.PacienteId,
                NomePaciente = recebimento.Paciente?.Nome ?? "Paciente"
            })
            .Select(grupo => new ResumoRecebimentoMensal
            {
                PacienteId = grupo.Key.PacienteId,
                NomePaciente = grupo.Key.NomePaciente,
                TotalRecebido = grupo.Where(r => r.Recebido).Sum(r => r.Valor),
                TotalPendente = grupo.Where(r => !r.Recebido).Sum(r => r.Valor)
            })
            .OrderBy(resumo => resumo.NomePaciente)
            .ToList();

        // Pendentes and Recebidos hold every record, while the pie counts and the chart hold only
        // realized ones, so their totals can differ.
        var viewModel = new ControleRecebimentosViewModel
        {
            SessoesCorridas = numerosGerais,
            MesReferencia = mesReferencia,
            MesReferenciaPizza = inicioMesPizza,
            Pendentes = pendentes,
            Recebidos = recebidos,
            ResumoMensal = resumoMensal,
            // Usam de referência apenas sessões efetivamente realizadas.
            SessoesRealizadasPagasMesAtual = sessoesRealizadasMesPizza.Count(recebimento => recebimento.Recebido),
            SessoesRealizadasAReceberMesAtual = sessoesRealizadasMesPizza.Count(recebimento => !recebimento.Recebido),
            SessoesRealizadasUltimos12Meses = graficoSessoesRealizadas
        };

        return View(viewModel);
    }
    /// <summary>
    /// Builds the unpaid-sessions report as an A4 PDF with summary cards, a pie chart and a table.
    /// The pie month is always today's calendar month here, unlike Index, where it can be chosen.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> PdfPendencias()
    {
        // The table rows follow this order: by patient name, then by session date.
        var pendentes = await _context.RecebimentosSessoes
            .AsNoTracking()
            .Include(x => x.Paciente)
            .Where(x => !x.Recebido)
            .OrderBy(x => x.Paciente.Nome)
            .ThenBy(x => x.DataSessao)
            .ToListAsync();

        var hoje = DateTime.Today;
        var primeiroDiaMesAtual = new DateTime(hoje.Year, hoje.Month, 1);
        var primeiroDiaProximoMes = primeiroDiaMesAtual.AddMonths(1);

        // Same realized-session rule as Index, limited to the current calendar month; these counts
        // feed both the pie and its legend.
        var sessoesMesAtual = await ConsultarSessoesRealizadas()
            .Where(recebimento => recebimento.DataSessao >= primeiroDiaMesAtual
                                  && recebimento.DataSessao < primeiroDiaProximoMes)
            .ToListAsync();

        var sessoesPagasMesAtual = sessoesMesAtual.Count(recebimento => recebimento.Recebido);
        var sessoesAReceberMesAtual = sessoesMesAtual.Count(recebimento => !recebimento.Recebido);

        // The total and the patient count cover all unpaid records, not just the current month, so
        // they need not match the pie. For example, two unpaid sessions of one patient from an
        // earlier month add to the total and give PACIENTES 1, while the pie is unchanged.
        var total = pendentes.Sum(x => x.Valor);
        var cultura = CultureInfo.GetCultureInfo("pt-BR");
        // Counts distinct patient ids, so three unpaid sessions from the same patient count as
        // one.
        var quantidadePacientesPendentes = pendentes
            .Select(x => x.PacienteId)
            .Distinct()
            .Count();

        var documento = Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(style => style.FontSize(10));

                page.Header().Column(header =>
                {
                    header.Item().Text("Eu, Psi · Sessões a receber")
                        .FontSize(20)
                        .SemiBold()
                        .FontColor(Colors.Pink.Darken4);

                    // Timestamp uses the server's local clock, separately from the DateTime.Today
                    // values used for the month and the file name.
                    header.Item().PaddingTop(4).Text($"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}")
                        .FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingVertical(18).Column(content =>
                {
                    // Three equal-width summary cards: RelativeItem splits the width left after
                    // the two fixed 8-point gaps evenly.
                    content.Item()
                        .Row(linha =>
                        {
                            linha.RelativeItem()
                                .Border(1)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Padding(9)
                                .Column(card =>
                                {
                                    card.Item().Text("VALOR EM ABERTO")
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken1);

                                    card.Item().Text(total.ToString("C2", cultura))
                                        .FontSize(13)
                                        .SemiBold()
                                        .FontColor(Colors.Pink.Darken4);
                                });

                            linha.ConstantItem(8);

                            linha.RelativeItem()
                                .Border(1)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Padding(9)
                                .Column(card =>
                                {
                                    card.Item().Text("SESSÕES PENDENTES")
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken1);

                                    card.Item().Text(pendentes.Count.ToString(cultura))
                                        .FontSize(13)
                                        .SemiBold();
                                });

                            linha.ConstantItem(8);

                            linha.RelativeItem()
                                .Border(1)
                                .BorderColor(Colors.Grey.Lighten2)
                                .Padding(9)
                                .Column(card =>
                                {
                                    card.Item().Text("PACIENTES")
                                        .FontSize(8)
                                        .FontColor(Colors.Grey.Darken1);

                                    card.Item().Text(quantidadePacientesPendentes.ToString(cultura))
                                        .FontSize(13)
                                        .SemiBold();
                                });
                        });

                    // The pt-BR culture renders the month name in Portuguese, followed by "de" and
                    // the year.
                    content.Item()
                        .PaddingTop(14)
                        .Text("Sessões realizadas no mês atual · " + primeiroDiaMesAtual.ToString("MMMM 'de' yyyy", cultura))
                        .FontSize(11)
                        .SemiBold()
                        .FontColor(Colors.Pink.Darken4);

                    content.Item().Row(linha =>
                    {
                        // The SVG is generated at the same 150 by 130 size as this fixed cell, so
                        // its viewBox matches the space it is given.
                        linha.ConstantItem(150)
                            .Height(130)
                            .Svg(_ => CriarGraficoPizzaSvg(sessoesPagasMesAtual, sessoesAReceberMesAtual, 150, 130));

                        linha.ConstantItem(12);

                        linha.RelativeItem().Column(legenda =>
                        {
                            legenda.Item()
                                .PaddingTop(22)
                                .Text($"Pagas: {sessoesPagasMesAtual}")
                                .FontSize(11)
                                .SemiBold()
                                .FontColor(Colors.Green.Darken2);

                            legenda.Item()
                                .PaddingTop(8)
                                .Text($"A receber: {sessoesAReceberMesAtual}")
                                .FontSize(11)
                                .SemiBold()
                                .FontColor(Colors.Pink.Darken4);

                            legenda.Item()
                                .PaddingTop(8)
                                .Text($"Total de sessões realizadas: {sessoesPagasMesAtual + sessoesAReceberMesAtual}")
                                .FontSize(9)
                                .FontColor(Colors.Grey.Darken1);
                        });
                    });

                    // With nothing pending, a message replaces the table and the closing total;
                    // returning from the callback keeps the cards and pie already added above.
                    if (pendentes.Count == 0)
                    {
                        content.Item()
                            .PaddingTop(12)
                            .Text("Não há sessões pendentes de recebimento.");

                        return;
                    }

                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Relative widths sum to 6 parts (1.2 + 2.8 + 0.8 + 1.2), so the
                            // patient column gets 2.8/6 of the width, just under half.
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(2.8f);
                            columns.RelativeColumn(0.8f);
                            columns.RelativeColumn(1.2f);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(Celula).AlignRight().Text("Data").SemiBold();
                            header.Cell().Element(Celula).Text("Paciente").SemiBold();
                            header.Cell().Element(Celula).AlignRight().Text("Sessão").SemiBold();
                            header.Cell().Element(Celula).AlignRight().Text("Valor").SemiBold();
                        });

                        foreach (var item in pendentes)
                        {
                            table.Cell().Element(Celula).AlignRight().Text(item.DataSessao.ToString("dd/MM/yyyy"));
                            table.Cell().Element(Celula).Text(item.Paciente?.Nome ?? "Paciente");
                            table.Cell().Element(Celula).AlignRight().Text(item.NumeroSessao.ToString());
                            table.Cell().Element(Celula).AlignRight().Text(item.Valor.ToString("C2", cultura));
                        }
                    });

                    // Repeats the total shown in the first card, below the table.
                    content.Item()
                        .PaddingTop(14)
                        .AlignRight()
                        .Text("Total pendente: " + total.ToString("C2", cultura))
                        .FontSize(13)
                        .SemiBold();
                });

                // The content may span several pages, so the footer carries the running page
                // number.
                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Página ");
                    text.CurrentPageNumber();
                });
            });
        });

        // Returns the bytes as a download whose name carries today's date in yyyyMMdd form.
        return File(
            documento.GeneratePdf(),
            "application/pdf",
            $"GalsaRen-sessoes-a-receber-{DateTime.Today:yyyyMMdd}.pdf");

        // Shared cell style with a light bottom border and padding; Element passes each cell
        // through it and returns the styled container that receives the text.
        static IContainer Celula(IContainer container)
        {
            return container
                .BorderBottom(1)
                .BorderColor(Colors.Grey.Lighten2)
                .PaddingVertical(6)
                .PaddingHorizontal(4);
        }
    }
    /// <summary>
    /// Consulta de sessões "realizadas": exclui recebimentos que não possuem
    /// evolução registrada no prontuário.
    /// </summary>
    private IQueryable<RecebimentoSessao> ConsultarSessoesRealizadas()
    {
        // Builds a fresh untracked query on each call, so callers can add their own date range and
        // the chart-note test runs in the same database query.
        return _context.RecebimentosSessoes
            .AsNoTracking()
            .Where(recebimento => recebimento.EvolucaoProntuario != null);
    }

    /// <summary>
    /// The only call passes counts from Count(), so neither is negative and total is their plain
    /// sum.
    /// </summary>
    private static string CriarGraficoPizzaSvg(int pagas, int aReceber, int largura, int altura)
    {
        var total = pagas + aReceber;

        // The center is half of the 150 by 130 canvas the PDF passes in, and the radius leaves a
        // margin inside it; the geometry fits that size regardless of the width and height
        // arguments.
        const double cx = 75.0;
        const double cy = 65.0;
        const double r = 52.0;

        var svg = new StringBuilder();

        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{largura}\" height=\"{altura}\" viewBox=\"0 0 {largura} {altura}\">");

        // No sessions: a grey placeholder disc with a centered label is drawn instead of an empty
        // image.
        if (total == 0)
        {
            svg.Append($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"#e5e1e5\"/>");
            svg.Append($"<text x=\"{cx}\" y=\"{cy + 4}\" text-anchor=\"middle\" font-family=\"Arial,sans-serif\" font-size=\"10\" fill=\"#615b63\">Sem sessões</text>");
        }
        else if (pagas == 0 || aReceber == 0)
        {
            // Only one category is present, so a full circle is drawn. An SVG arc whose start and
            // end points coincide draws nothing, so a 100% slice cannot use the path branch below.
            var cor = pagas > 0 ? "#43875b" : "#b72848";
            svg.Append($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"{cor}\"/>");
        }
        else
        {
            // Paid share as an angle measured clockwise from the top; y subtracts the cosine
            // because SVG's y axis points down. Example: pagas 1 and aReceber 3 give a quarter
            // turn, pi/2, so the end point is (75 + 52, 65) = (127, 65), the rightmost point of
            // the circle.
            var anguloRad = (double)pagas / total * Math.PI * 2.0;
            var pontoX = cx + r * Math.Sin(anguloRad);
            var pontoY = cy - r * Math.Cos(anguloRad);
            // SVG needs the large-arc flag once a slice passes half the circle; in the example
            // above it is 0 for the paid quarter and 1 for the other three quarters.
            var arcoGrande = anguloRad > Math.PI ? 1 : 0;

            // Paid slice: from the center up to the top point, clockwise (sweep flag 1) to the end
            // point, and closed. Invariant culture keeps a dot as the decimal separator that SVG
            // path data requires, where pt-BR would write a comma.
            svg.Append($"<path d=\"M {cx} {cy} L {cx} {cy - r} A {r} {r} 0 {arcoGrande} 1 {pontoX.ToString("0.##", CultureInfo.InvariantCulture)} {pontoY.ToString("0.##", CultureInfo.InvariantCulture)} Z\" fill=\"#43875b\"/>");
            // The remaining slice runs clockwise from the end point back to the top, with the
            // complementary large-arc flag, so the two slices fill the circle.
            svg.Append($"<path d=\"M {cx} {cy} L {pontoX.ToString("0.##", CultureInfo.InvariantCulture)} {pontoY.ToString("0.##", CultureInfo.InvariantCulture)} A {r} {r} 0 {1 - arcoGrande} 1 {cx} {cy - r} Z\" fill=\"#b72848\"/>");
        }

        svg.Append("</svg>");

        return svg.ToString();
    }
    /// <summary>
    /// Flips the flag in either direction, so the same action confirms or undoes a payment; passing
    /// mes back keeps Index on the month being viewed.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AlternarRecebido(int id, DateTime? mes)
    {
        // FindAsync returns a tracked entity, so the flag change below is written by
        // SaveChangesAsync.
        var recebimento = await _context.RecebimentosSessoes.FindAsync(id);

        if (recebimento == null)
        {
            return NotFound();
        }

        recebimento.Recebido = !recebimento.Recebido;
        await _context.SaveChangesAsync();

        // The message is chosen from the new value after the save and shown on the redirected page
        // through TempData.
        TempData["Sucesso"] = recebimento.Recebido
            ? "Recebimento confirmado."
            : "Recebimento marcado como pendente.";

        return RedirectToAction(nameof(Index), new { mes });
    }
    // =====================================================================
    // Painel do paciente: resumo de sessões pendentes + baixa de pendência
    // individual. O "quitar" apenas marca o recebimento existente como
    // Recebido = true (nunca cria um recebimento novo).
    // Requer autenticação.
    // =====================================================================

    [HttpGet]
    [Authorize]
    public async Task<IActionResult> PendenciasPaciente(int pacienteId)
    {
        // Existence is checked first because the helper reads the name with SingleAsync, which
        // throws when no patient matches; this turns that case into a 404.
        var pacienteExiste = await _context.Pacientes
            .AsNoTracking()
            .AnyAsync(p => p.Id == pacienteId);

        if (!pacienteExiste)
        {
            return NotFound();
        }

        var resultado = await ObterPendenciasPaciente(pacienteId);

        return Json(resultado);
    }

    [HttpPost]
    [Authorize]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> QuitarPendente(int id)
    {
        var recebimento = await _context.RecebimentosSessoes
            .SingleOrDefaultAsync(r => r.Id == id);

        if (recebimento == null)
        {
            return NotFound();
        }

        // Records already marked as paid are left alone and nothing is saved, so repeating the
        // request changes nothing and still returns the current summary.
        if (!recebimento.Recebido)
        {
            recebimento.Recebido = true;
            await _context.SaveChangesAsync();
        }

        // Devolve o resumo já recalculado para o modal atualizar a tela sem recarregar.
        var resultado = await ObterPendenciasPaciente(recebimento.PacienteId);

        return Json(resultado);
    }

    /// <summary>
    /// Builds the modal payload: patient name, formatted total and unpaid sessions ordered by date,
    /// then session number. The patient must exist, since SingleAsync throws otherwise.
    /// </summary>
    private async Task<object> ObterPendenciasPaciente(int pacienteId)
    {
        var nomePaciente = await _context.Pacientes
            .AsNoTracking()
            .Where(p => p.Id == pacienteId)
            .Select(p => p.Nome)
            .SingleAsync();

        // Only the needed columns are selected in the query; date and currency text are produced
        // afterwards in memory, once the list is loaded.
        var pendentes = await _context.RecebimentosSessoes
            .AsNoTracking()
            .Where(r => r.PacienteId == pacienteId && !r.Recebido)
            .OrderBy(r => r.DataSessao)
            .ThenBy(r => r.NumeroSessao)
            .Select(r => new
            {
                r.Id,
                DataSessao = r.DataSessao,
                r.NumeroSessao,
                r.Valor
            })
            .ToListAsync();

        var cultura = CultureInfo.GetCultureInfo("pt-BR");

        // Lazy projection over the already loaded list; the JSON serializer enumerates it later
        // without touching the database.
        var pendencias = pendentes.Select(r => new
        {
            r.Id,
            data = r.DataSessao.ToString("dd/MM/yyyy"),
            numero = r.NumeroSessao,
            valor = r.Valor.ToString("C2", cultura)
        });

        // With no pending sessions, the list is empty and the zero total still formats as pt-BR
        // currency, "R$ 0,00".
        return new
        {
            paciente = nomePaciente,
            total = pendentes.Sum(r => r.Valor).ToString("C2", cultura),
            pendencias
        };
    }
}
