/*
 * Creates the OperacoesProntuario table, keyed by a text operation Id and storing each completed
 * clinical-record operation's results, and fingerprints a request's input as SHA-256 hex.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using GalsaRen.Web.Data; using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public static class IdempotenciaProntuarioService
{
    /// <summary>
    /// CREATE TABLE IF NOT EXISTS lets GarantirEstruturaAsync run repeatedly without error.
    /// </summary>
    public const string EstruturaSql = """
CREATE TABLE IF NOT EXISTS OperacoesProntuario (
  Id TEXT NOT NULL CONSTRAINT PK_OperacoesProntuario PRIMARY KEY,
  UsuarioId TEXT NOT NULL, PacienteId INTEGER NOT NULL, HashEntrada TEXT NOT NULL,
  EvolucaoId INTEGER NOT NULL, RecebimentoId INTEGER NOT NULL, NumeroSessao INTEGER NOT NULL,
  Recebido INTEGER NOT NULL, ConcluidaEmUtc TEXT NOT NULL
);
""";

    public static Task GarantirEstruturaAsync(AppDbContext db) => db.Database.ExecuteSqlRawAsync(EstruturaSql);

    /// <summary>
    /// Equal inputs always give the same uppercase hex string; the date enters as Ticks, so
    /// DateTimeKind does not change the hash, and versao separates this input layout.
    /// </summary>
    public static string Hash(int pacienteId, string texto, DateTime data, bool recebido)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { versao = 1, pacienteId, texto, data = data.Ticks, recebido })));
        return Convert.ToHexString(bytes);
    }
}
