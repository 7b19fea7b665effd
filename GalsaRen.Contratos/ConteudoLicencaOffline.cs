namespace GalsaRen.Contratos;

/// <summary>Carga determinística assinada; não traz conteúdo clínico nem caminhos.</summary>
public sealed record ConteudoLicencaOffline(
    int Formato,
    string Finalidade,
    string Cpf,
    string Chave,
    string IdDispositivo,
    string Tipo,
    string Situacao,
    bool Autorizada,
    string ValidadeLocal,
    DateTimeOffset? ValidadeUtc,
    DateTimeOffset EmitidoEmUtc,
    DateTimeOffset OfflineAteUtc,
    DateTimeOffset? IndisponibilidadeServidorAteUtc = null);
