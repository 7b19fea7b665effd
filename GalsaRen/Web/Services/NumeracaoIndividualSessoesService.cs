/*
 * Allocates per-patient session numbers. A caller begins with IniciarAsync, calls ProximoAsync,
 * inserts and commits, and uses ConflitoTemporario to decide whether to retry. Duplicates are
 * guarded by a unique index on (PacienteId, NumeroSessao), created only when no duplicate pair
 * exists. Without the index, only the current patient's history is checked.
 */
using System.Data;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalsaRen.Web.Services;

public static class NumeracaoIndividualSessoesService
{
    public const string NomeIndice="UX_EvolucoesProntuario_Paciente_NumeroSessao";
    public const string CriarIndiceSql="CREATE UNIQUE INDEX IF NOT EXISTS UX_EvolucoesProntuario_Paciente_NumeroSessao ON EvolucoesProntuario(PacienteId,NumeroSessao);";

    public static async Task<IDbContextTransaction> IniciarAsync(AppDbContext db,CancellationToken t=default)
    {
        var conexao=(SqliteConnection)db.Database.GetDbConnection();
        var anterior=conexao.DefaultTimeout;
        try
        {
            // Limits the wait while beginning the transaction to 3 seconds. The previous timeout
            // is restored even when beginning fails.
            conexao.DefaultTimeout=3;
            return await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,t);
        }
        finally{conexao.DefaultTimeout=anterior;}
    }

    public static async Task<bool> GarantirProtecaoAsync(AppDbContext db,CancellationToken t=default)
    {
        ExigirTransacao(db);
        if(await db.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type='index' AND name='UX_EvolucoesProntuario_Paciente_NumeroSessao'")
            .SingleAsync(t)!=0)
        {
            // An existing index must be unique and not partial, with exactly the two key columns
            // PacienteId and NumeroSessao, in that order, ascending with BINARY collation.
            // Otherwise this throws.
            var precondicoes=await db.Database.SqlQueryRaw<int>("""
SELECT COUNT(*) AS Value FROM pragma_index_list('EvolucoesProntuario')
WHERE name='UX_EvolucoesProntuario_Paciente_NumeroSessao' AND "unique"=1 AND partial=0
AND (SELECT group_concat(name,',') FROM
    (SELECT name FROM pragma_index_xinfo('UX_EvolucoesProntuario_Paciente_NumeroSessao')
     WHERE "key"=1 AND "desc"=0 AND coll='BINARY' ORDER BY seqno))='PacienteId,NumeroSessao'
AND (SELECT COUNT(*) FROM pragma_index_xinfo('UX_EvolucoesProntuario_Paciente_NumeroSessao') WHERE "key"=1)=2
""").SingleAsync(t);
            if(precondicoes==0)throw new NumeracaoHistoricaException("A proteção da numeração requer revisão técnica. Nenhum dado foi alterado.");
            return true;
        }
        // Any repeated pair would make creating the unique index fail, so the method returns false
        // and leaves protection absent.
        if(await db.EvolucoesProntuario.GroupBy(e=>new{e.PacienteId,e.NumeroSessao})
            .AnyAsync(g=>g.Count()>1,t))
            return false;
        await db.Database.ExecuteSqlRawAsync(CriarIndiceSql,t);
        return true;
    }

    public static async Task VerificarPacienteAsync(AppDbContext db,int pacienteId,CancellationToken t=default)
    {
        ExigirTransacao(db);
        // Without the index, only this patient's duplicates block the call, so other patients'
        // repeats do not.
        if(await GarantirProtecaoAsync(db,t))return;
        if(await db.EvolucoesProntuario.Where(e=>e.PacienteId==pacienteId).GroupBy(e=>e.NumeroSessao)
            .AnyAsync(g=>g.Count()>1,t))
            throw new NumeracaoHistoricaException("Há números de sessão repetidos no histórico deste paciente. Nenhum dado foi alterado. Solicite revisão do histórico antes de criar ou importar sessões.");
    }

    public static async Task<int> ProximoAsync(AppDbContext db,int pacienteId,CancellationToken t=default)
    {
        await VerificarPacienteAsync(db,pacienteId,t);
        var atual=await db.EvolucoesProntuario.Where(e=>e.PacienteId==pacienteId)
            .Select(e=>(int?)e.NumeroSessao).MaxAsync(t)??0;
        // Guards against overflow. With no sessions the result is 1, and sessions 1, 2 and 5 give
        // 6.
        if(atual==int.MaxValue)throw new NumeracaoHistoricaException("O limite da numeração de sessões foi atingido. Nenhum dado foi alterado; solicite revisão.");
        return atual+1;
    }

    public static bool ConflitoTemporario(Exception erro)
    {
        for(Exception? atual=erro;atual!=null;atual=atual.InnerException)
        {
            // Treats SQLite busy (5), locked (6) and unique-constraint (2067) errors anywhere in
            // the inner-exception chain as retryable.
            if(atual is SqliteException{SqliteErrorCode:5 or 6} or SqliteException{SqliteExtendedErrorCode:2067})
                return true;
        }
        return false;
    }

    private static void ExigirTransacao(AppDbContext db)
    {
        if(db.Database.CurrentTransaction==null)
            throw new InvalidOperationException("Alocação de número exige transação de escrita.");
    }
}
