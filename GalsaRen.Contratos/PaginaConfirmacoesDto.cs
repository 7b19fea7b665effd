namespace GalsaRen.Contratos;

/// <summary>Recibo compacto para sondagem ampla de confirmações do paciente.</summary>
public sealed record PaginaConfirmacoesDto(
    long Cursor,
    IReadOnlyList<AlteracaoConfirmacaoDto> Alteracoes);
