/*
 * Stores and checks offline licence grants signed with ES256 by a P-256 key. Persistir writes a
 * ProvaLicenca as the prefix plus JSON, and Ler strips the prefix and hands the proof to
 * Autenticar. Autenticar checks sizes, the key and the signature, then checks that the signed
 * ConteudoLicencaOffline is consistent with itself. PodeUsar then matches that content against the
 * caller's current customer, device, licence values and time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalsaRen.Contratos;

/// <summary>Redundância temporária emitida pelo Gateway e verificável sem copiar segredo operacional para o dispositivo.</summary>
public static class LicencaOfflineDigital
{
    public const string Prefixo = "ES256-OFFLINE-V1:";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Persistir(ProvaLicenca prova)
        => Prefixo + JsonSerializer.Serialize(prova, Json);

    /// <summary>Aceita apenas registro assinado por chave P-256 conhecida e com janela offline finita.</summary>
    public static ConteudoLicencaOffline? Autenticar(ProvaLicenca? prova,
        IReadOnlyDictionary<string, string> publicas)
    {
        try
        {
            // Size caps and the key lookup run before any decoding or cryptography; the Kid must
            // name a PEM public key in publicas, or the result is null.
            if (prova is null || prova.Algoritmo != "ES256" || prova.Kid.Length > 64
                || prova.Payload.Length > 16_384 || prova.Assinatura.Length > 256
                || !publicas.TryGetValue(prova.Kid, out var pem)
                || !pem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal))
                return null;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            // Keys of any other size or curve are refused even if the signature would verify.
            if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                return null;
            byte[] payload = Convert.FromBase64String(prova.Payload), firma = Convert.FromBase64String(prova.Assinatura);
            // A P-256 signature in fixed-field form is r and s of 32 bytes each, so any other
            // length is refused before verifying.
            if (firma.Length != 64
                || !ecdsa.VerifyData(payload, firma, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            var c = JsonSerializer.Deserialize<ConteudoLicencaOffline>(payload, Json);
            // The offline window lasts 0 to 7 days from issue. A server-unavailable limit must
            // fall after issue and no later than the window end. An authorised licence that is not
            // PERMANENTE must carry ValidadeUtc, and its window may not outlast it.
            if (c is null || c.Formato != 1 || c.Finalidade != "GalsaRen/licenca-offline"
                || string.IsNullOrWhiteSpace(c.Cpf) || string.IsNullOrWhiteSpace(c.Chave)
                || string.IsNullOrWhiteSpace(c.IdDispositivo) || string.IsNullOrWhiteSpace(c.Tipo)
                || string.IsNullOrWhiteSpace(c.Situacao) || c.OfflineAteUtc < c.EmitidoEmUtc
                || c.OfflineAteUtc > c.EmitidoEmUtc.AddDays(7)
                || c.IndisponibilidadeServidorAteUtc is { } ind && (ind <= c.EmitidoEmUtc || ind > c.OfflineAteUtc)
                || c.ValidadeUtc is { } validadeLicenca && c.OfflineAteUtc > validadeLicenca && c.Autorizada
                || c.Tipo != "PERMANENTE" && c.Autorizada && c.ValidadeUtc is null)
                return null;
            // ValidadeUtc and ValidadeLocal must be both present or both absent, and ValidadeLocal
            // must parse in round-trip format.
            if ((c.ValidadeUtc is not null) != !string.IsNullOrEmpty(c.ValidadeLocal)
                || !string.IsNullOrEmpty(c.ValidadeLocal)
                && !DateTime.TryParseExact(c.ValidadeLocal, "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                return null;
            return c;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException
            or ArgumentException or InvalidOperationException or NullReferenceException) { return null; }
    }

    public static ConteudoLicencaOffline? Ler(string? persistida,
        IReadOnlyDictionary<string, string> publicas)
    {
        // The 20,000-character cap bounds the work done before JSON parsing.
        if (persistida is null || !persistida.StartsWith(Prefixo, StringComparison.Ordinal) || persistida.Length > 20_000)
            return null;
        try { return Autenticar(JsonSerializer.Deserialize<ProvaLicenca>(
            persistida[Prefixo.Length..], Json), publicas); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Clearing the kind makes the round-trip text carry no Z or offset, and null gives an empty
    /// string. PodeUsar compares this text with the signed ValidadeLocal, so both sides must format
    /// it the same way.
    /// </summary>
    public static string RepresentarValidade(DateTime? validade)
        => validade is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Unspecified)
            .ToString("O", CultureInfo.InvariantCulture) : "";

    /// <summary>Compara tudo que sustenta a liberação antes de expor a indisponibilidade para o cliente correspondente.</summary>
    public static bool PodeUsar(ConteudoLicencaOffline? c, string cpf, string chave, string dispositivo,
        string tipo, string situacao, DateTime? validade, DateTimeOffset agora)
        => c is not null && c.Autorizada && c.Situacao == "ATIVA"
           && c.Cpf == cpf && c.Chave == chave && c.IdDispositivo == dispositivo && c.Tipo == tipo
           && c.Situacao == situacao && c.ValidadeLocal == RepresentarValidade(validade)
           && agora >= c.EmitidoEmUtc.AddMinutes(-1) && agora < c.OfflineAteUtc
           && (agora < c.EmitidoEmUtc.AddHours(72)
               || c.IndisponibilidadeServidorAteUtc is { } indisponivel && agora < indisponivel)
           && (c.ValidadeUtc is null || agora < c.ValidadeUtc);
}
