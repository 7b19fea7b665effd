/*
 * Turns a pasted clinical document into a reviewable import preview and rebuilds that preview on
 * each round trip. Preparar splits the text at session headers, reads at most one date per header,
 * can append a user-reported absence row, and seals the parsed state into a Data Protection token
 * that travels with the form. Preencher rebuilds content, warnings and date-origin labels from
 * that state against the rows the user edited. ConflitosAsync runs Preencher first, then adds
 * numbering warnings checked against the patient's stored evolutions.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public sealed class ImportacaoProntuarioService(AppDbContext db, IDataProtectionProvider protecao)
{
    /// <summary>
    /// Matches a line with optional leading spaces and bold markers, then Sessão or Sessao and a
    /// token. The numero group takes a signed integer or any non-space run, and resto takes the
    /// rest of the line, where the date is looked for.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Cabecalhos = new(
        @"(?im)^[ \t]*(?:\*\*)?Sess[ãa]o[ \t]+(?<numero>[-+]?\d+|\S+)(?<resto>[^\r\n]*)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));
    /// <summary>
    /// Finds yyyy-MM-dd or d/M/yyyy dates with an optional time of up to seconds and seven
    /// fractional digits; the lookarounds keep a match from starting or ending inside a longer run
    /// of digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Datas = new(
        @"(?<!\d)(?:\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4})(?:[ T]+\d{1,2}:\d{2}(?::\d{2}(?:\.\d{1,7})?)?)?(?!\d)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));
    public const string EstruturaSql = """
        CREATE TABLE IF NOT EXISTS ImportacoesProntuario (
          Id TEXT NOT NULL CONSTRAINT PK_ImportacoesProntuario PRIMARY KEY,
          UsuarioId TEXT NOT NULL, PacienteId INTEGER NOT NULL, HashDocumento TEXT NOT NULL,
          HashEntrada TEXT NOT NULL, ResultadoJson TEXT NOT NULL, ConcluidaEmUtc TEXT NOT NULL
        );
        """;
    private readonly IDataProtector protector = protecao.CreateProtector("GalsaRen.Importacao.Prontuario.Previa.v1");

    public static Task GarantirEstruturaAsync(AppDbContext db) => db.Database.ExecuteSqlRawAsync(EstruturaSql);
    public static bool DataValida(string? texto, out DateTime data) => DatasClinicas.Tentar(texto, out data, true);
    public static string DataFormulario(DateTime d) => DatasClinicas.Formulario(d);
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes, always 64 characters; Preparar stores it in the
    /// token next to the text.
    /// </summary>
    public static string Hash(string texto) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
    /// <summary>
    /// Takes the first line that starts with Nome: and keeps text lazily up to the next known label
    /// followed by a colon, or the line end, so "Nome: Paciente Teste Sexo: F" yields "Paciente
    /// Teste". Trim drops the carriage return left by splitting on \n only. A Nome: line with
    /// nothing after it yields an empty string, not null.
    /// </summary>
    public static string? NomeDocumento(string texto) =>
        texto.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("Nome:", StringComparison.OrdinalIgnoreCase)) is string l
            ? System.Text.RegularExpressions.Regex.Match(l, @"Nome:\s*(.+?)(?=\s+(?:Sexo|Gênero|Nascimento|Celular|Emergência|Estado Civil|Filhos|Escolaridade|Local Trabalho|Função|Tempo):|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)).Groups[1].Value.Trim()
            : null;

    public GalsaRen.Web.Models.PreviaImportacaoProntuario Preparar(string texto, Paciente paciente, string usuario, DateTime? ausencia = null)
    {
        if (string.IsNullOrWhiteSpace(usuario)) throw new ImportacaoRevisaoException("Entre novamente para preparar a importação.");
        if (texto.Length > 256 * 1024) throw new ImportacaoRevisaoException("Use documentos de até 256 KB, dividindo arquivos maiores sem alterar o original.");
        var cabecalhos = Cabecalhos.Matches(texto);
        if (cabecalhos.Count == 0 || cabecalhos.Count > 500)
            throw new ImportacaoRevisaoException("O documento deve conter entre 1 e 500 blocos identificados por Sessão e número. O arquivo original não foi alterado.");
        var blocos = new List<BlocoImportacao>();
        for (var i = 0; i < cabecalhos.Count; i++)
        {
            var c = cabecalhos[i];
            // A block's body runs from the end of its header line to the start of the next header,
            // or to the end of the text for the last block.
            var fim = i + 1 < cabecalhos.Count ? cabecalhos[i + 1].Index : texto.Length;
            var conteudo = texto[(c.Index + c.Length)..fim];
            var datas = Datas.Matches(c.Groups["resto"].Value);
            string? data = null;
            var aviso = "";
            // With exactly one date, depoisData is whatever follows that date in the header. The
            // check below treats a following digit, T, Z, dot, colon, a +hh:/-hh: offset or a
            // second time as a sign the date was cut short. For example, "2024-05-12T10:00Z" gets
            // the ambiguity warning instead of a date.
            var depoisData = c.Groups["resto"].Value[(datas.Count == 1 ? datas[0].Index + datas[0].Length : 0)..];
            var horarioAuxiliarDuvidoso = datas.Count == 1 && System.Text.RegularExpressions.Regex.IsMatch(
                depoisData,
                @"^(?:[\dTtZz.:]|[+-]\d{2}:|[ \t]+\d{1,2}:)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
            // A date is kept only when it is the single, unsuspicious date in the header and
            // passes DataValida; the block is kept either way, with a warning instead.
            if (datas.Count == 1 && !horarioAuxiliarDuvidoso && DataValida(datas[0].Value, out var dt)) data = DataFormulario(dt);
            else aviso = datas.Count == 0
                ? "Data desconhecida: informe uma data comprovada ou identifique-a como estimada e confirme."
                : "Data inválida ou ambígua no cabeçalho: revise manualmente.";
            blocos.Add(new(c.Groups["numero"].Value, c.Value, conteudo, data, aviso));
        }
        if (ausencia is not null)
        {
            // Numbers that fail to parse count as 0, so with none parseable the absence row
            // becomes 1; the int.MaxValue check stops max + 1 from overflowing.
            var numeros = blocos.Select(b => int.TryParse(b.Numero, out var n) ? n : 0).ToArray();
            if (numeros.Max() == int.MaxValue) throw new ImportacaoRevisaoException("A ausência excederia o limite da numeração. Revise os números antes de importar.");
            blocos.Add(new((numeros.Max() + 1).ToString(CultureInfo.InvariantCulture), "Ausência informada pelo usuário", "Paciente ausente.", DataFormulario(ausencia.Value), "Data de ausência informada: confirme também o registro clínico adicional."));
        }
        var estado = new DocumentoImportacao(Guid.NewGuid().ToString("N"), usuario, paciente.Id, paciente.Nome, texto, Hash(texto), DateTime.UtcNow, blocos);
        var v = new GalsaRen.Web.Models.PreviaImportacaoProntuario { Token = protector.Protect(JsonSerializer.Serialize(estado)) };
        Preencher(v, estado, criarLinhas: true);
        return v;
    }

    /// <summary>
    /// Linhas holds the user's posted edits and d holds the parsed state from the token. Rows are
    /// paired by position, so a count mismatch is rejected rather than letting a block drop out.
    /// Content and warning are reset from the block on every call, so appended warnings never pile
    /// up across round trips.
    /// </summary>
    public void Preencher(GalsaRen.Web.Models.PreviaImportacaoProntuario v, DocumentoImportacao d, bool criarLinhas = false)
    {
        v.TextoOriginal = d.Texto;
        v.PacienteNome = d.PacienteNome;
        if (criarLinhas && v.Linhas.Count == 0) v.Linhas = d.Blocos.Select(b => new RevisaoSessaoImportada { Numero = b.Numero, Data = b.Data ?? "" }).ToList();
        if (v.Linhas.Count != d.Blocos.Count) throw new ImportacaoRevisaoException("A quantidade de blocos mudou. Reabra o documento; nenhum bloco pode ser omitido silenciosamente.");
        for (var i = 0; i < v.Linhas.Count; i++)
        {
            var l = v.Linhas[i];
            var b = d.Blocos[i];
            l.Conteudo = b.Conteudo;
            l.Aviso = b.Aviso;
            // The document's date counts as the source only when both it and the user's date parse
            // and are equal; an edited date makes the origin user-provided.
            var documentoValido = b.Data is not null && DataValida(b.Data, out var dd) && DataValida(l.Data, out var ld) && dd == ld;
            l.DataDocumento = b.Data ?? "";
            var entradas = Datas.Matches(b.Cabecalho);
            // Exactly one header date with no colon means the document gave a date without a time;
            // the absence row's header holds no date, so it never gets this note.
            var apenasData = entradas.Count == 1 && !entradas[0].Value.Contains(':');
            l.OrigemDocumento = b.Cabecalho.StartsWith("Ausência") ? "Informada pelo usuário" : apenasData ? "Extraída do documento (sem horário informado)" : "Extraída do documento";
            if (apenasData) l.Aviso += " O documento informa somente a data. 00:00 é a representação de data sem horário, não comprovação da hora do atendimento.";
            l.Origem = l.Estimada
                ? (l.ConfirmarEstimativa ? "Estimada (confirmada)" : "Estimada — confirmação pendente")
                : string.IsNullOrWhiteSpace(l.Data)
                    ? "Desconhecida"
                    : documentoValido ? l.OrigemDocumento : "Informada/corrigida pelo usuário";
        }
    }

    public async Task ConflitosAsync(GalsaRen.Web.Models.PreviaImportacaoProntuario v, DocumentoImportacao d)
    {
        Preencher(v, d);
        var existentes = await db.EvolucoesProntuario.AsNoTracking().Where(e => e.PacienteId == d.PacienteId).Select(e => e.NumeroSessao).ToListAsync();
        // Unparseable numbers become 0, so several such rows are flagged both invalid and
        // repeated. For example, numbers 1, x, y give 1, 0, 0, and the last two rows get both
        // warnings.
        var numeros = v.Linhas.Select(l => int.TryParse(l.Numero, out var n) ? n : 0).ToList();
        for (var i = 0; i < v.Linhas.Count; i++)
        {
            if (numeros[i] <= 0) v.Linhas[i].Aviso += " Número inválido.";
            if (numeros.Count(n => n == numeros[i]) > 1) v.Linhas[i].Aviso += " Número repetido no documento/prévia.";
            if (existentes.Contains(numeros[i])) v.Linhas[i].Aviso += " Número já cadastrado para este paciente.";
        }
    }

    /// <summary>
    /// Opens a preview token issued by Preparar. A tampered token, one sealed for another purpose
    /// or one issued to another user is refused with the same message.
    /// </summary>
    public DocumentoImportacao Abrir(string token, string usuario)
    {
        try
        {
            var d = JsonSerializer.Deserialize<DocumentoImportacao>(protector.Unprotect(token ?? ""));
            if (d is not null && !string.IsNullOrEmpty(usuario) && d.UsuarioId == usuario) return d;
        }
        catch (Exception exc) when (exc is CryptographicException or JsonException) { }
        throw new ImportacaoRevisaoException("A prévia expirou ou não pertence a esta sessão. Reabra o documento; nenhuma sessão foi importada.");
    }

    /// <summary>
    /// Writes one evolution per reviewed row and the import record in one transaction. Every row
    /// needs a free, unique positive number and a valid date, estimated dates only when
    /// confirmed. Confirming the same preview again with the same rows returns the stored result;
    /// with other rows it is refused.
    /// </summary>
    public async Task<IReadOnlyList<SessaoImportadaResultado>> ConfirmarAsync(GalsaRen.Web.Models.PreviaImportacaoProntuario v, string usuario, bool revisado)
    {
        if (!revisado) throw new ImportacaoRevisaoException("Revise todas as sessões antes de importar.");
        var d = Abrir(v.Token, usuario);
        await ConflitosAsync(v, d);
        var hashEntrada = Hash(JsonSerializer.Serialize(new { versao = 1, d.Id, linhas = v.Linhas.Select(l => new { l.Numero, l.Data, l.Estimada, l.ConfirmarEstimativa }) }));
        await using var tx = await NumeracaoIndividualSessoesService.IniciarAsync(db);
        var anterior = await db.ImportacoesProntuario.AsNoTracking().SingleOrDefaultAsync(x => x.Id == d.Id);
        if (anterior is not null)
        {
            if (anterior.HashEntrada != hashEntrada || anterior.UsuarioId != usuario)
                throw new ImportacaoRevisaoException("Esta prévia já foi importada com outros dados. Nenhuma nova sessão foi gravada.");
            return JsonSerializer.Deserialize<List<SessaoImportadaResultado>>(anterior.ResultadoJson)!;
        }
        if (await db.Pacientes.FindAsync(d.PacienteId) is null) throw new InvalidOperationException("O paciente selecionado não existe mais; nenhuma sessão foi importada.");
        try { await NumeracaoIndividualSessoesService.VerificarPacienteAsync(db, d.PacienteId); }
        catch (NumeracaoHistoricaException exc) { throw new ImportacaoRevisaoException(exc.Message); }
        var linhas = new List<(EvolucaoProntuario Evolucao, string Origem)>();
        foreach (var l in v.Linhas)
        {
            if (l.Aviso.Contains("Número")) throw new ImportacaoRevisaoException($"Sessão {l.Numero}: corrija a numeração antes de importar.");
            if (!DataValida(l.Data, out var data)) throw new ImportacaoRevisaoException($"Sessão {l.Numero}: {DatasClinicas.Mensagem}");
            if (l.Estimada && !l.ConfirmarEstimativa) throw new ImportacaoRevisaoException($"Sessão {l.Numero}: confirme a data estimada.");
            var conteudo = l.Conteudo.Trim();
            if (conteudo.Length == 0) throw new ImportacaoRevisaoException($"Sessão {l.Numero}: o bloco está vazio.");
            var evolucao = new EvolucaoProntuario { PacienteId = d.PacienteId, NumeroSessao = int.Parse(l.Numero, CultureInfo.InvariantCulture), DataHora = data, Evolucao = conteudo, CriadoEm = DateTime.Now };
            db.EvolucoesProntuario.Add(evolucao);
            linhas.Add((evolucao, l.Origem));
        }
        await db.SaveChangesAsync();
        var resultado = linhas.Select(x => new SessaoImportadaResultado(x.Evolucao.Id, x.Evolucao.NumeroSessao, x.Evolucao.DataHora, x.Origem)).ToList();
        db.ImportacoesProntuario.Add(new ImportacaoProntuario { Id = d.Id, UsuarioId = usuario, PacienteId = d.PacienteId, HashDocumento = d.HashDocumento, HashEntrada = hashEntrada, ResultadoJson = JsonSerializer.Serialize(resultado), ConcluidaEmUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return resultado;
    }
}
