/*
 * Checks signed online licence responses and keeps a clock that cannot be turned back. Verificar
 * takes the provaLicenca proof from a response and verifies its ES256 signature with a known P-256
 * key. It then reads the signed ConteudoLicenca, checks nonce, route and a five-minute lifetime,
 * and requires the rest of the response to equal the signed copy. RelogioLicenca shares one
 * reference between all calls under a lock.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaRen.Contratos;

/// <summary>Prova de autenticidade para respostas de licença.</summary>
public sealed record ProvaLicenca(string Kid, string Payload, string Assinatura, string Algoritmo = "ES256");

public sealed record ConteudoLicenca(
    string Nonce,
    string Rota,
    DateTimeOffset EmitidoEmUtc,
    DateTimeOffset ExpiraEmUtc,
    JsonObject Resposta);

/// <summary>Verifica provas assinadas: a resposta não pode divergir do conteúdo assinado.</summary>
public static class VerificadorLicencaDigital
{
    public static bool Verificar(
        JsonObject resposta,
        string nonce,
        string rota,
        IReadOnlyDictionary<string, string> chavesPublicas,
        DateTimeOffset agora)
    {
        try
        {
            // A missing provaLicenca property gives null and therefore false.
            var prova = resposta["provaLicenca"]?.Deserialize<ProvaLicenca>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (prova is null || prova.Algoritmo != "ES256"
                || !chavesPublicas.TryGetValue(prova.Kid, out var pem)
                || !pem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
                || prova.Payload.Length > 32_768 || prova.Assinatura.Length > 256)
                return false;
            var payload = Convert.FromBase64String(prova.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (ecdsa.KeySize != 256
                || ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value
                || !ecdsa.VerifyData(payload, Convert.FromBase64String(prova.Assinatura),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;
            var conteudo = JsonSerializer.Deserialize<ConteudoLicenca>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The nonce must be 64 characters and match the signed one, and so must the route.
            // Issue time may be at most 1 minute ahead of agora, the proof must not be expired,
            // and its lifetime must be exactly 5 minutes.
            if (conteudo is null || conteudo.Nonce != nonce || nonce.Length != 64 || conteudo.Rota != rota
                || conteudo.EmitidoEmUtc > agora.AddMinutes(1) || conteudo.ExpiraEmUtc < agora
                || conteudo.ExpiraEmUtc - conteudo.EmitidoEmUtc != TimeSpan.FromMinutes(5))
                return false;
            // Cloning leaves the caller's object intact. DeepEquals then fails if any field
            // outside the proof was added, removed or changed from the signed copy.
            var semProva = (JsonObject)resposta.DeepClone();
            semProva.Remove("provaLicenca");
            return JsonNode.DeepEquals(semProva, conteudo.Resposta);
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException
            or ArgumentException or InvalidOperationException) { return false; }
    }
}

/// <summary>Fixa uma referência mínima para impedir recuo do relógio durante uma execução do app.</summary>
public sealed class RelogioLicenca
{
    private readonly TimeProvider tempo;
    /// <summary>
    /// The highest wall time accepted so far; marcador is the monotonic timestamp taken with it,
    /// and both change together under trava.
    /// </summary>
    private DateTimeOffset referencia;
    private long marcador;
    private readonly object trava = new();

    public RelogioLicenca(TimeProvider? tempo = null)
    {
        this.tempo = tempo ?? TimeProvider.System;
        referencia = this.tempo.GetUtcNow();
        marcador = this.tempo.GetTimestamp();
    }

    public bool TentarAgora(out DateTimeOffset agora)
    {
        lock (trava)
        {
            agora = tempo.GetUtcNow();
            var h = tempo.GetTimestamp();
            // Expected wall time is the reference plus monotonic time elapsed since it. Example:
            // with reference 10:00 and 30 minutes elapsed, 10:30 is expected. A reading of 10:20
            // fails, 10:29:30 passes without moving the reference, and 10:40 passes and becomes
            // the new reference.
            var esperado = referencia + tempo.GetElapsedTime(marcador, h);
            if (agora < esperado.AddMinutes(-1)) return false;
            if (agora > esperado) { referencia = agora; marcador = h; }
            return true;
        }
    }
}
