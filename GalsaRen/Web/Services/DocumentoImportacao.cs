/*
 * Positional records carry an imported document with its blocks and each imported session's
 * outcome, and a separate exception carries only a message.
 */
namespace GalsaRen.Web.Services;

/// <summary>
/// Record equality compares Blocos by list reference, so two documents holding different lists with
/// identical blocks are not equal.
/// </summary>
public sealed record DocumentoImportacao(
    string Id,
    string UsuarioId,
    int PacienteId,
    string PacienteNome,
    string Texto,
    string HashDocumento,
    DateTime CriadoUtc,
    List<BlocoImportacao> Blocos);

/// <summary>
/// Data and Aviso are plain strings, so no date parsing or validation happens in this record.
/// </summary>
public sealed record BlocoImportacao(
    string Numero,
    string Cabecalho,
    string Conteudo,
    string Data,
    string Aviso);

public sealed record SessaoImportadaResultado(
    int EvolucaoId,
    int Numero,
    DateTime Data,
    string Origem);

public sealed class ImportacaoRevisaoException : Exception
{
    public ImportacaoRevisaoException(string mensagem)
        : base(mensagem)
    {
    }
}
