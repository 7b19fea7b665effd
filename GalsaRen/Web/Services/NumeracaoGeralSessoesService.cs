/*
 * Gives every evolution a practice-wide session number inside one transaction. Numbers already
 * assigned never change, and new ones follow in date order. The result maps each evolution Id to
 * its number.
 */
using GalsaRen.Web.Data;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public sealed class NumeracaoGeralSessoesService
{
    private readonly AppDbContext db;
    public NumeracaoGeralSessoesService(AppDbContext db)=>this.db=db;

    public async Task<IReadOnlyDictionary<int,long>> ObterAsync()
    {
        using var transacao=await db.Database.BeginTransactionAsync();
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "NumeracaoGeralSessoes" (
              "Numero" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
              "EvolucaoProntuarioId" INTEGER NOT NULL UNIQUE,
              "DataHoraOriginal" TEXT NOT NULL,
              "AtribuidoUtc" TEXT NOT NULL
            );
            """);
        // Rows are inserted ordered by DataHora, then Id, so AUTOINCREMENT numbers them
        // chronologically after the highest number ever used. For example, with 5 used, the
        // January and February evolutions get 6 and 7.
        await db.Database.ExecuteSqlRawAsync("""
            INSERT INTO "NumeracaoGeralSessoes" ("EvolucaoProntuarioId","DataHoraOriginal","AtribuidoUtc")
            SELECT e."Id",e."DataHora",{0} FROM "EvolucoesProntuario" e
            WHERE NOT EXISTS (SELECT 1 FROM "NumeracaoGeralSessoes" n WHERE n."EvolucaoProntuarioId"=e."Id")
            ORDER BY e."DataHora",e."Id";
            """,DateTime.UtcNow.ToString("O"));
        var numeros=await db.Database.SqlQueryRaw<VinculoNumeroSessao>(
            "SELECT Numero,EvolucaoProntuarioId FROM NumeracaoGeralSessoes").ToListAsync();
        await transacao.CommitAsync();
        return numeros.ToDictionary(x=>x.EvolucaoProntuarioId,x=>x.Numero);
    }

    /// <summary>
    /// Property names match the selected columns so that SqlQueryRaw can map them.
    /// </summary>
    public sealed class VinculoNumeroSessao
    {
        public long Numero{get;set;}
        public int EvolucaoProntuarioId{get;set;}
    }
}
